/*
 * Exercises EveMain.CreateElsterTransferCertificate in its three authentication modes. EveSystem
 * builds a temporary certificate from the sender alone. EveLocal reads the sender's Active ELSTER
 * entries from the database and passes over one whose content is not a readable PKCS#12 file.
 * SmartCard fails without a usable driver. Each certificate made is written to a folder under the
 * program's temporary folder, found here by matching file content, and is removed once the
 * returned object is disposed.
 */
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
using Org.BouncyCastle.X509;
using Quanedex.Elster.Eric;
using Quanedex.Entities;
using Quanedex.Entities.Settings;
using Xunit;

namespace Backend.Tests;

public class ElsterCertificateTests
{
    /// <summary>
    /// Shared with ElsterImportTests, which also saves copies with a changed Id as further senders.
    /// </summary>
    internal static AbsenderOnlineversand Absender() => new AbsenderOnlineversand
    {
        Id = 1, Betriebsnummer = "12345678", IstFrau = true, Ansprechpartner = "Muster", Name1 = "Muster GmbH",
        Strasse = "Weg 1", PLZ = "12345", Ort = "Ort", Email = "lohn@muster.example",
    };

    private static EveSettings Settings(ElsterAuthenticationMode mode, string driver = null) =>
        new EveSettings { Elster = new ElsterSettings { Mode = mode, SignatureCertificate = new ElsterSignatureCertificate { Driver = driver } } };

    /// <summary>
    /// The program's temporary certificate folders holding this file with matching content (other
    /// runs on the machine may have folders there too).
    /// </summary>
    private static string[] TempFolders(string file, Func<byte[], bool> match)
    {
        var root = Path.Combine(Path.GetTempPath(), "QUANEDEX Office");
        return (Directory.Exists(root) ? Directory.GetDirectories(root) : Array.Empty<string>()).Where(folder =>
        {
            try
            {
                return match(File.ReadAllBytes(Path.Combine(folder, file)));
            }
            catch (Exception)
            {
                // Not there, or a folder of another run half written or just removed.
                return false;
            }
        }).ToArray();
    }

    [Fact]
    public void EveSystemCertificateIsMadeFromTheSenderAndRemovedAfterUse()
    {
        string folder;
        // EveSystem works without a session: the certificate comes from the sender alone.
        using (var info = EveMain.Instance.CreateElsterTransferCertificate(null, Settings(ElsterAuthenticationMode.EveSystem), Absender()))
        {
            Assert.True(info.IsTemporary);
            // The folder is picked out by the public key in its eric_public.cer, so folders of
            // parallel runs are not mistaken for this one; Single also proves only one holds it.
            folder = TempFolders("eric_public.cer", cer => new X509CertificateParser().ReadCertificate(cer)
                .CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded().SequenceEqual(info.GetPublicKey())).Single();
            var props = info.GetCertificateProperties().Verschluesselungszertifikateigenschaften;
            // GueltigBis is text in the form yyyyMMddHHmmss with a zone suffix, parsed here to
            // check it lies in the future.
            Assert.True(DateTime.ParseExact(props.GueltigBis, "yyyyMMddHHmmssK", CultureInfo.InvariantCulture) > DateTime.Now);
            Assert.NotEmpty(info.GetPublicKey());
            Assert.NotNull(info.CreateOttoZertifikat(new OttoInstanz()));
        }

        // Disposing the certificate deletes its whole temporary folder, not just the files in it.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void EveLocalFallsBackFromAnUnreadableStoredCertificateToTheNextActiveOne()
    {
        using var db = new TestDatabase();
        using var session = db.Database.SessionFactory.OpenSession();
        var absender = Absender();
        session.Save(absender);
        var good = StoredEntry(absender, "Geheim123");
        session.Save(good);
        var broken = StoredEntry(absender, "Geheim123");
        // Text with a fresh Guid, so this blob cannot match a file written by any other test.
        broken.CertStoreBlob = Encoding.ASCII.GetBytes("kein PKCS#12 " + Guid.NewGuid());
        session.Save(broken);
        // Flushed but not committed: the entries are visible to queries in this same session,
        // which is passed in below.
        session.Flush();

        using (var info = EveMain.Instance.CreateElsterTransferCertificate(session, Settings(ElsterAuthenticationMode.EveLocal), absender))
        {
            Assert.False(info.IsTemporary);
            // The key length of the entry EricZertifikatsspeicher created, showing the readable
            // entry was used.
            Assert.Equal(2048, info.GetCertificateProperties().Verschluesselungszertifikateigenschaften.PublicKeyBitLength);
            // Only the readable entry is written out as eric.pfx; the unreadable one leaves no
            // file behind.
            Assert.Single(TempFolders("eric.pfx", pfx => pfx.SequenceEqual(good.CertStoreBlob)));
            Assert.Empty(TempFolders("eric.pfx", pfx => pfx.SequenceEqual(broken.CertStoreBlob)));
        }

        // The written eric.pfx is gone once the certificate is disposed.
        Assert.Empty(TempFolders("eric.pfx", pfx => pfx.SequenceEqual(good.CertStoreBlob)));
    }

    [Fact]
    public void ModesWithoutAUsableCertificateFail()
    {
        using var db = new TestDatabase();
        using var session = db.Database.SessionFactory.OpenSession();
        var absender = Absender();
        session.Save(absender);
        session.Flush();

        // EveLocal with no stored entry, and SmartCard with or without a driver name, all throw
        // CryptException instead of returning a certificate.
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
        // A throwaway folder for the new store; finally deletes it even if creation fails, after
        // its .p12 content has been read into the entry.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            new EricZertifikatsspeicher(folder).Create(password, new EricZertifikatParameter("Frau Muster"));
            var secure = new SecureString();
            foreach (var c in password)
                secure.AppendChar(c);
            // The blob is the single .p12 file Create wrote, and the password is kept as
            // CertStoreDatabase.EncryptPassword returns it.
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
