/*
 * Makes a self-signed RSA certificate for a given subject. It generates a 2048-bit key pair with
 * BouncyCastle and builds a version 3 certificate in which the subject also stands as issuer,
 * signed with SHA-256. It then packs the private key with that certificate into a PKCS#12
 * protected by the password.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Backend.Tests;

/// <summary>
/// Self-signed 2048-bit test certificates, with the PKCS#12 of the key (password "geheim").
/// </summary>
internal static class TestCertificates
{
    public static (X509Certificate2 Certificate, byte[] Pkcs12) Create(string subject)
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var keys = generator.GenerateKeyPair();
        var certGenerator = new X509V3CertificateGenerator();
        certGenerator.SetSerialNumber(BigInteger.ValueOf(4711));
        certGenerator.SetSubjectDN(new X509Name(subject));
        certGenerator.SetIssuerDN(new X509Name(subject));
        // Valid from a day earlier, so the certificate is already valid when a test uses it right
        // after creation.
        certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certGenerator.SetPublicKey(keys.Public);
        var certificate = certGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
        var store = new Pkcs12StoreBuilder().Build();
        // The key entry's chain is just the certificate itself, stored under the alias "key".
        store.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
        var pkcs12 = new MemoryStream();
        store.Save(pkcs12, "geheim".ToCharArray(), new SecureRandom());
        // The X509Certificate2 is built from the DER bytes alone, so it carries no private key.
        // Load the returned PKCS#12 with the password to get one.
        return (new X509Certificate2(certificate.GetEncoded()), pkcs12.ToArray());
    }
}
