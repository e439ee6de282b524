using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using Eve;
using Eve.Crypt;
using Quanedex.Elster.Eric;
using Quanedex.Entities;
using Xunit;

namespace Backend.Tests;

public class ElsterCertificateTests
{
    private static AbsenderOnlineversand Absender() => new AbsenderOnlineversand
    {
        Betriebsnummer = "12345678", IstFrau = true, Ansprechpartner = "Muster", Name1 = "Muster GmbH",
        Strasse = "Weg 1", PLZ = "12345", Ort = "Ort", Email = "lohn@muster.example",
    };

    private static string TempRoot => Path.Combine(Path.GetTempPath(), "QUANEDEX Office");

    private static string[] TempFolders() => Directory.Exists(TempRoot) ? Directory.GetDirectories(TempRoot) : Array.Empty<string>();

    [Fact]
    public void EveSystemCertificateIsMadeFromTheSenderAndRemovedAfterUse()
    {
        var before = TempFolders();
        string folder;
        using (var info = new EveCertificateInfo(Absender()))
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
    public void EveLocalCertificateOpensTheStoredPfxWithItsPassword()
    {
        var entry = StoredEntry("Geheim123");
        using var info = new EveCertificateInfo(entry);
        Assert.False(info.IsTemporary);
        Assert.Equal(2048, info.GetCertificateProperties().Verschluesselungszertifikateigenschaften.PublicKeyBitLength);
    }

    [Fact]
    public void UnreadableStoredCertificateLeavesNoTempFolder()
    {
        var entry = StoredEntry("Geheim123");
        entry.CertStoreBlob = null;
        var before = TempFolders();
        Assert.ThrowsAny<Exception>(() => new EveCertificateInfo(entry));
        Assert.Empty(TempFolders().Except(before));
    }

    /// <summary>
    /// An ELSTER certificate entry as the certificate page stores it: the PKCS#12 file and its
    /// encrypted password.
    /// </summary>
    internal static EveCertStore StoredEntry(string password)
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
