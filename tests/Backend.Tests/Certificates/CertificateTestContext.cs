using System;
using System.IO;
using System.Security;
using System.Text;
using Backend.Tests.Database;
using Xunit;
using Backend.Tests.Ostc;
using Eve.Crypt;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quanedex.Common;
using Quanedex.Common.Database;
using Quanedex.Entities;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;

namespace Backend.Tests.Certificates;

/// <summary>
/// A test database (with its settings in temporary folders) with one Mandant and its sender
/// (Betriebsnummer 12345678) as the current Mandant, the certificate services as the start
/// registers them, and the settings pointing at the trust-centre stand-in.
/// </summary>
internal sealed class CertificateTestContext : IDisposable
{
    public const string Betriebsnummer = "12345678";

    private readonly TestDatabase _db = new TestDatabase();

    public CertificateTestContext(bool holding = false)
    {
        OstcTestServer.PointAt(holding);
        using (var session = _db.Database.SessionFactory.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            Sender = new AbsenderOnlineversand { Id = 1, Betriebsnummer = Betriebsnummer, Name1 = "Firma" };
            session.Save(Sender);
            session.Save(new Mandant { Id = 1, Name = "Firma", Absender = Sender });
            transaction.Commit();
        }
        DOffice.SetCompanyId(1, true);
        Services = new ServiceCollection()
            .AddSingleton<IDatabase>(_db.Database)
            .AddSocialInsuranceCertificates()
            .BuildServiceProvider();
    }

    public AbsenderOnlineversand Sender { get; }

    public IServiceProvider Services { get; }

    public T Get<T>() => Services.GetRequiredService<T>();

    public NHibernate.ISession OpenSession() => _db.Database.SessionFactory.OpenSession();

    public static SecureString Password(string text)
    {
        var password = new SecureString();
        foreach (var c in text)
            password.AppendChar(c);
        return password;
    }

    public static AsymmetricCipherKeyPair NewKey()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
        return generator.GenerateKeyPair();
    }

    /// <summary>An ITSG-like certificate with its key as a .p12 file's content, valid from/to the given days.</summary>
    public static byte[] NewP12(string password, int fromDays = -1, int toDays = 365, string subject = "C=DE, O=Firma, OU=BN" + Betriebsnummer + ", CN=Firma")
    {
        var key = NewKey();
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        generator.SetIssuerDN(new X509Name("C=DE, O=Test, CN=Test CA"));
        generator.SetSubjectDN(new X509Name(subject));
        generator.SetNotBefore(DateTime.UtcNow.AddDays(fromDays));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(toDays));
        generator.SetPublicKey(key.Public);
        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("itsg", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(certificate) });
        var p12 = new MemoryStream();
        store.Save(p12, password.ToCharArray(), new SecureRandom());
        return p12.ToArray();
    }

    /// <summary>
    /// An application as the application wizard makes it: a new key, its PKCS#10 request, the key
    /// as PEM encrypted with the password (des-ede3-cbc), the password as the store keeps it.
    /// </summary>
    public static SenderCertificateApplication NewApplication(string password)
    {
        var key = NewKey();
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(key.Private, "des-ede3-cbc", password.ToCharArray(), new SecureRandom());
        return new SenderCertificateApplication
        {
            Betriebsnummer = Betriebsnummer,
            CertificateRequest = OstcTestServer.NewRequest(Betriebsnummer, key),
            PrivateKey = Encoding.ASCII.GetBytes(pem.ToString()),
            Password = CertStoreDatabase.EncryptPassword(Password(password))
        };
    }

    /// <summary>Runs the start with a command, expecting its exit code; returns what it printed.</summary>
    public static string Start(string command, int exitCode)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(exitCode, Program.Main(new[] { command }));
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public void Dispose() => _db.Dispose();
}
