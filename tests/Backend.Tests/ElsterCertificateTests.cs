using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Backend.Tests.Database;
using Eve;
using Eve.Crypt;
using Eve.Exception;
using Quanedex.Elster.Eric;
using Quanedex.Entities;
using Quanedex.Entities.Settings;
using Xunit;

namespace Backend.Tests;

public class ElsterCertificateTests
{
    internal static AbsenderOnlineversand Absender() => new AbsenderOnlineversand
    {
        Id = 1, Betriebsnummer = "12345678", IstFrau = true, Ansprechpartner = "Muster", Name1 = "Muster GmbH",
        Strasse = "Weg 1", PLZ = "12345", Ort = "Ort", Email = "lohn@muster.example",
    };

    private static EveSettings Settings(ElsterAuthenticationMode mode, string driver = null) =>
        new EveSettings { Elster = new ElsterSettings { Mode = mode, SignatureCertificate = new ElsterSignatureCertificate { Driver = driver } } };

    private static string TempRoot => Path.Combine(Path.GetTempPath(), "QUANEDEX Office");

    private static string[] TempFolders() => Directory.Exists(TempRoot) ? Directory.GetDirectories(TempRoot) : Array.Empty<string>();

    [Fact]
    public void EveSystemCertificateIsMadeFromTheSenderAndRemovedAfterUse()
    {
        var before = TempFolders();
        string folder;
        using (var info = EveMain.Instance.CreateElsterTransferCertificate(null, Settings(ElsterAuthenticationMode.EveSystem), Absender()))
        {
            Assert.True(info.IsTemporary);
            folder = TempFolders().Except(before).Single();
            var props = info.GetCertificateProperties().Verschluesselungszertifikateigenschaften;
            Assert.True(DateTime.ParseExact(props.GueltigBis, "yyyyMMddHHmmssK", CultureInfo.InvariantCulture) > DateTime.Now);
            Assert.NotEmpty(info.GetPublicKey());
            Assert.NotNull(info.CreateOttoZertifikat(new OttoInstanz()));
        }

        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void EveLocalFallsBackFromAnUnreadableStoredCertificateToTheNextActiveOne()
    {
        using var db = new TestDatabase();
        using var session = db.Database.SessionFactory.OpenSession();
        var absender = Absender();
        session.Save(absender);
        session.Save(StoredEntry(absender, "Geheim123"));
        var broken = StoredEntry(absender, "Geheim123");
        broken.CertStoreBlob = Encoding.ASCII.GetBytes("kein PKCS#12");
        session.Save(broken);
        session.Flush();

        var before = TempFolders();
        using (var info = EveMain.Instance.CreateElsterTransferCertificate(session, Settings(ElsterAuthenticationMode.EveLocal), absender))
        {
            Assert.False(info.IsTemporary);
            Assert.Equal(2048, info.GetCertificateProperties().Verschluesselungszertifikateigenschaften.PublicKeyBitLength);
            Assert.Single(TempFolders().Except(before));
        }

        Assert.Empty(TempFolders().Except(before));
    }

    [Fact]
    public void ModesWithoutAUsableCertificateFail()
    {
        using var db = new TestDatabase();
        using var session = db.Database.SessionFactory.OpenSession();
        var absender = Absender();
        session.Save(absender);
        session.Flush();

        Assert.Throws<CryptException>(() => EveMain.Instance.CreateElsterTransferCertificate(session, Settings(ElsterAuthenticationMode.EveLocal), absender));
        Assert.Throws<CryptException>(() => EveMain.Instance.CreateElsterTransferCertificate(session, Settings(ElsterAuthenticationMode.SmartCard), absender));
        Assert.Throws<CryptException>(() => EveMain.Instance.CreateElsterTransferCertificate(session, Settings(ElsterAuthenticationMode.SmartCard, "fehlt.dll"), absender));
    }

    /// <summary>
    /// An ELSTER certificate entry as the certificate page stores it: the PKCS#12 file and its
    /// encrypted password.
    /// </summary>
    private static EveCertStore StoredEntry(AbsenderOnlineversand absender, string password)
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            new EricZertifikatsspeicher(folder).Create(password, new EricZertifikatParameter("Frau Muster"));
            var secure = new SecureString();
            foreach (var c in password)
                secure.AppendChar(c);
            return new EveCertStore
            {
                Absender = absender,
                CertStoreType = CertStoreDatabase.ToString(CertStoreEntryType.Elster),
                Status = EveCertStoreStatus.Active,
                CertStoreBlob = File.ReadAllBytes(Directory.GetFiles(folder, "*.p12").Single()),
                CertStorePwd = CertStoreDatabase.EncryptPassword(secure),
            };
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
