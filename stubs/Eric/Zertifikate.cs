// Stand-in for the certificate handling of ERiC and Otto (ELSTER, the tax administration's native
// libraries): a software certificate store is a PKCS#12 file (eric_private.p12 in a folder, or a given
// .pfx file) protected by the PIN; Create makes a real self-signed RSA certificate with BouncyCastle
// from the parameters. Smart cards are not supported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Quanedex.Elster.Eric
{
    public class EricZertifikatParameter
    {
        public EricZertifikatParameter(string name) => Name = name;

        public string Name { get; }
        public string Organisation { get; set; }
        public string Adresse { get; set; }
        public string Email { get; set; }
        public string Land { get; set; }
    }

    public class EricZertifikatsspeicher
    {
        internal const string PrivateFileName = "eric_private.p12";

        private readonly string _path;

        public EricZertifikatsspeicher(string path) => _path = path;

        public static EricZertifikat Open(string pfxPath) => new EricZertifikatsspeicher(pfxPath).Open();

        public EricZertifikat Open()
        {
            var file = Directory.Exists(_path) ? Path.Combine(_path, PrivateFileName) : _path;
            if (!File.Exists(file))
                throw new FileNotFoundException("Der Zertifikatsspeicher wurde nicht gefunden.", file);

            // The file must be a PKCS#12 store; the PIN is checked on each use.
            Pfx.GetInstance(Asn1Object.FromByteArray(File.ReadAllBytes(file)));
            return new EricZertifikat(file);
        }

        /// <summary>
        /// Creates a new RSA key and a self-signed certificate (valid three years) in the folder,
        /// protected by the PIN.
        /// </summary>
        public void Create(string pin, EricZertifikatParameter parameter)
        {
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("Eine PIN ist nötig.", nameof(pin));

            var random = new SecureRandom();
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            var keys = generator.GenerateKeyPair();

            var oids = new List<DerObjectIdentifier> { X509Name.CN };
            var values = new List<string> { parameter.Name };
            void Add(DerObjectIdentifier oid, string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return;
                oids.Add(oid);
                values.Add(value);
            }

            Add(X509Name.O, parameter.Organisation);
            Add(X509Name.Street, parameter.Adresse);
            Add(X509Name.EmailAddress, parameter.Email);
            Add(X509Name.C, parameter.Land);
            var subject = new X509Name(oids, values);

            var now = DateTime.UtcNow;
            var certGenerator = new X509V3CertificateGenerator();
            certGenerator.SetSerialNumber(BigInteger.ProbablePrime(64, random));
            certGenerator.SetIssuerDN(subject);
            certGenerator.SetSubjectDN(subject);
            certGenerator.SetNotBefore(now.AddMinutes(-5));
            certGenerator.SetNotAfter(now.AddYears(3));
            certGenerator.SetPublicKey(keys.Public);
            var certificate = certGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(parameter.Name, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });

            Directory.CreateDirectory(_path);
            using (var stream = File.Create(Path.Combine(_path, PrivateFileName)))
                store.Save(stream, pin.ToCharArray(), random);
            File.WriteAllBytes(Path.Combine(_path, "eric_public.cer"), certificate.GetEncoded());
        }
    }

    /// <summary>
    /// An opened certificate store; each use needs the PIN.
    /// </summary>
    public class EricZertifikat : IDisposable
    {
        private readonly string _file;

        internal EricZertifikat(string file) => _file = file;

        public EricCryptoParameter CreateCryptoParameter(string pin)
        {
            return new EricCryptoParameter(Load(_file, pin).Certificate);
        }

        public EricHoleZertifikatEigenschaften GetCertificateProperties(string pin)
        {
            var certificate = Load(_file, pin).Certificate;
            return new EricHoleZertifikatEigenschaften
            {
                Verschluesselungszertifikateigenschaften = new ZertifikatEigenschaftenTyp
                {
                    PublicKeyBitLength = ((RsaKeyParameters)certificate.GetPublicKey()).Modulus.BitLength,
                    Signaturalgorithmus = certificate.SigAlgName,
                    AusgestelltAm = certificate.NotBefore.ToUniversalTime().ToString("yyyyMMddHHmmss") + "Z",
                    GueltigBis = certificate.NotAfter.ToUniversalTime().ToString("yyyyMMddHHmmss") + "Z",
                },
            };
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Reads the first key entry; a wrong PIN fails here as it does in ERiC.
        /// </summary>
        internal static (X509Certificate Certificate, AsymmetricKeyParameter Key) Load(string file, string pin)
        {
            var store = new Pkcs12StoreBuilder().Build();
            using (var stream = File.OpenRead(file))
                store.Load(stream, (pin ?? string.Empty).ToCharArray());

            var alias = store.Aliases.FirstOrDefault(store.IsKeyEntry)
                ?? throw new InvalidOperationException("Der Zertifikatsspeicher enthält keinen privaten Schlüssel.");
            return (store.GetCertificate(alias).Certificate, store.GetKey(alias).Key);
        }
    }

    public class EricCryptoParameter
    {
        private readonly X509Certificate _certificate;

        internal EricCryptoParameter(X509Certificate certificate) => _certificate = certificate;

        /// <summary>
        /// The public key as DER-encoded SubjectPublicKeyInfo.
        /// </summary>
        public byte[] GetPublicKey() => _certificate.CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded();

        /// <summary>
        /// The sender the certificate was issued to (its subject).
        /// </summary>
        internal string Absender => _certificate.SubjectDN.ToString();
    }

    public class EricHoleZertifikatEigenschaften
    {
        public ZertifikatEigenschaftenTyp Verschluesselungszertifikateigenschaften { get; set; }
    }

    public class ZertifikatEigenschaftenTyp
    {
        public long PublicKeyBitLength { get; set; }
        public string Signaturalgorithmus { get; set; }

        /// <summary>
        /// UTC time as yyyyMMddHHmmssZ.
        /// </summary>
        public string AusgestelltAm { get; set; }

        public string GueltigBis { get; set; }
    }

    /// <summary>
    /// An instance of Otto, ELSTER's download library.
    /// </summary>
    public class OttoInstanz
    {
    }

    /// <summary>
    /// A certificate opened for Otto: the store (folder or .pfx file) is opened with the PIN.
    /// </summary>
    public class OttoZertifikat
    {
        public OttoZertifikat(OttoInstanz instanz, string path, string pin)
        {
            if (instanz == null)
                throw new ArgumentNullException(nameof(instanz));

            var file = Directory.Exists(path) ? Path.Combine(path, EricZertifikatsspeicher.PrivateFileName) : path;
            EricZertifikat.Load(file, pin);
        }
    }
}
