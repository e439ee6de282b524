/*
 * Wraps BouncyCastle's CMS classes for messages: EncryptMessage converts .NET certificates to
 * BouncyCastle ones and builds enveloped data whose AES-256-CBC content key is wrapped for each
 * recipient certificate, and DecryptMessage reverses this by finding the recipient entry that
 * matches a certificate with a private key. BouncyCastleUtilities offers the same conversions and
 * the system random generator as small wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Eve.Crypt
{
    /// <summary>Encrypts and decrypts social-insurance messages as PKCS#7 (CMS) enveloped data.</summary>
    public static class CryptSv
    {
        /// <summary>Encrypts the data for the receiver and, so that it can read its own copy, for the sender.</summary>
        public static byte[] EncryptMessage(byte[] data, X509Certificate2 receiver, X509Certificate2 sender)
        {
            var generator = new CmsEnvelopedDataGenerator();
            generator.AddKeyTransRecipient(DotNetUtilities.FromX509Certificate(receiver));
            // Without a sender certificate only the receiver can open the result.
            if (sender != null)
                generator.AddKeyTransRecipient(DotNetUtilities.FromX509Certificate(sender));
            return generator.Generate(new CmsProcessableByteArray(data), CmsEnvelopedGenerator.Aes256Cbc).GetEncoded();
        }

        /// <summary>Decrypts enveloped data with the first of the given certificates (with private key) it is addressed to.</summary>
        public static byte[] DecryptMessage(byte[] data, IEnumerable<X509Certificate2> certificates)
        {
            var enveloped = new CmsEnvelopedData(data);
            // Certificates without a private key are skipped before matching; the first
            // certificate that matches a recipient decides, the rest are not tried.
            foreach (var certificate in certificates.Where(x => x.HasPrivateKey))
            {
                var bcCertificate = DotNetUtilities.FromX509Certificate(certificate);
                var recipient = enveloped.GetRecipientInfos().GetRecipients()
                    .FirstOrDefault(x => x.RecipientID.Match(bcCertificate));
                if (recipient == null)
                    continue;

                return recipient.GetContent(GetPrivateKey(certificate));
            }

            // Reached when no certificate with a private key matches any recipient, which includes
            // an empty list.
            throw new Eve.Exception.CryptException("Kein Zertifikat zum Entschlüsseln der Nachricht vorhanden.");
        }

        private static AsymmetricKeyParameter GetPrivateKey(X509Certificate2 certificate)
        {
            // ExportParameters(true) needs an exportable private key, as certificates imported
            // with X509KeyStorageFlags.Exportable have; otherwise .NET throws here.
            return DotNetUtilities.GetRsaKeyPair(certificate.GetRSAPrivateKey().ExportParameters(true)).Private;
        }
    }
}

namespace Eve
{
    /// <summary>Converts between .NET and BouncyCastle keys and certificates.</summary>
    public static class BouncyCastleUtilities
    {
        public static AsymmetricCipherKeyPair GetRsaKeyPair(System.Security.Cryptography.RSACryptoServiceProvider rsa)
        {
            return DotNetUtilities.GetRsaKeyPair(rsa);
        }

        public static Org.BouncyCastle.X509.X509Certificate FromX509Certificate(X509Certificate2 certificate)
        {
            return DotNetUtilities.FromX509Certificate(certificate);
        }

        /// <summary>Random numbers from the system's cryptographic generator.</summary>
        public class CryptoApiRandomGenerator : Org.BouncyCastle.Crypto.Prng.IRandomGenerator
        {
            private readonly Org.BouncyCastle.Crypto.Prng.CryptoApiRandomGenerator _generator = new Org.BouncyCastle.Crypto.Prng.CryptoApiRandomGenerator();

            public void AddSeedMaterial(byte[] seed) => _generator.AddSeedMaterial(seed);
            public void AddSeedMaterial(long seed) => _generator.AddSeedMaterial(seed);
            public void NextBytes(byte[] bytes) => _generator.NextBytes(bytes);
            public void NextBytes(byte[] bytes, int start, int len) => _generator.NextBytes(bytes, start, len);
        }
    }
}
