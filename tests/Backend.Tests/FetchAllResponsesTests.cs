/*
 * Runs the GKV communication-server client end to end against the ExtraServer program, which runs
 * on a background thread in this process and listens on loopback. Reply files placed under a
 * sender's folder on the server are queried, imported into member data and acknowledged, after
 * which a second query returns nothing. One test drives the same flow through Program.Main
 * /fetchall:Uv for two Mandanten, only one of which has a stored certificate. Another test checks
 * that a sender unknown to the server gets error flags on query and an ExtraProtocolException on
 * acknowledge. The first and last tests share one server and folder through the Lazy field.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Backend.Tests.Database;
using Eve;
using Eve.Crypt;
using Eve.MeldeDaten;
using Eve.Uebertragung;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quanedex.Common;
using Quanedex.Entities;
using Quanedex.Oluemp.KomServer;
using Quanedex.Oluemp.KomServer.Extra14.Gkv;
using Xunit;

namespace Backend.Tests;

public class FetchAllResponsesTests
{
    /// <summary>The communication-server stand-in, started once per test run on a free loopback port.</summary>
    private static readonly Lazy<(Uri Uri, string Folder)> Server = new Lazy<(Uri, string)>(() =>
    {
        // Listening on port 0 makes the OS assign a free port. The probe then stops so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The server folder is unique under the temp path and is deleted when the process exits.
        // An IOException during deletion is ignored.
        var folder = Path.Combine(Path.GetTempPath(), "extra-" + Guid.NewGuid().ToString("N"));
        // As a background thread, the server does not keep the test process alive after the tests
        // finish.
        new Thread(() => ExtraServer.Program.Main(new[] { port.ToString(), folder })) { IsBackground = true }.Start();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(folder, true); } catch (IOException) { } };
        // Tries to connect up to 50 times, 100 ms apart (about 5 seconds), and stops at the first
        // success. The URI is returned after the loop either way.
        for (var i = 0; i < 50; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return (new Uri($"http://127.0.0.1:{port}/"), folder);
    });

    /// <summary>
    /// Builds one DSSD record for procedure UVSD0. It holds the process id padded to 20, year 2024,
    /// the member number padded to 20, and a DBGT block with entry 0401 padded to 10 and the 2024
    /// period.
    /// </summary>
    private static string Dssd01(string vorgangsId, string mnr) =>
        "DSSD" + "UVSD0" + "12345678".PadRight(15) + "15087927".PadRight(15) + "01" + "20240315120000000000" + "0" + "0"
        + vorgangsId.PadRight(20) + "2024" + mnr.PadRight(20) + "001" + "Entgelt".PadRight(20) + "20240101" + "20241231"
        + "DBGT" + "0401".PadRight(10) + "Buero".PadRight(50) + "15087927".PadRight(15) + "20240101" + "20241231";

    [Fact]
    public void GkvUvsReplies_AreFetchedDecryptedImportedAndAcknowledged()
    {
        var (uri, folder) = Server.Value;
        // Eight digits of the current tick count serve as the sender number, so each run registers
        // a new sender folder on the shared server.
        var bn = DateTime.UtcNow.Ticks.ToString().Substring(10, 8);
        var (certificate, pkcs12) = TestCertificates.Create($"CN=Sender,OU={bn},C=DE");
        var senderFolder = Path.Combine(folder, "senders", bn);
        // The server reads a sender's certificate from sender.cer and its replies from
        // replies/<procedure>. The reply file is named like a container, EUVS0000001.
        Directory.CreateDirectory(Path.Combine(senderFolder, "replies", "GkvUvsVanilla"));
        File.WriteAllBytes(Path.Combine(senderFolder, "sender.cer"), certificate.RawData);
        File.WriteAllText(Path.Combine(senderFolder, "replies", "GkvUvsVanilla", "EUVS0000001"), Dssd01("V-4711", "M-0815") + "\r\n");

        using var db = new TestDatabase();
        // Both query and acknowledge are pointed at the local server.
        DConfiguration.SetAppValue("Oluemp/Extra", "UriQueryResponse", uri.ToString());
        DConfiguration.SetAppValue("Oluemp/Extra", "UriAcknowledge", uri.ToString());
        var komServer = new GkvKomServer();
        using var session = db.Database.SessionFactory.OpenSession();
        AbsenderOnlineversand absender;
        using (var tx = session.BeginTransaction())
        {
            absender = new AbsenderOnlineversand { Id = 1, Betriebsnummer = bn, Name1 = "Firma" };
            session.Save(absender);
            session.Save(new Mandant { Id = 1, Name = "Mit Zertifikat", Absender = absender });
            var pwd = new System.Security.SecureString();
            foreach (var c in "geheim") pwd.AppendChar(c);
            session.Save(new EveCertStore
            {
                Absender = absender, CertStoreType = CertStoreDatabase.ToString(CertStoreEntryType.Certificate),
                Status = EveCertStoreStatus.Active, CertStoreBlob = pkcs12, CertStorePwd = CertStoreDatabase.EncryptPassword(pwd),
            });
            // This member data is in status Requested and has provisional id V-4711, the same id
            // as in the reply. It is the row the import is expected to complete.
            session.Save(new BerufsgenossenschaftMitgliedsdaten { Id = 1, VorgangsIdVorlaeufig = "V-4711", Jahr = 2024, Status = UVMessageStatus.Requested });
            tx.Commit();
        }
        var certificates = new OstcCertificates(new OstcCertStore(session, absender));

        // One reply file gives exactly one package, with no error-weight flags.
        var response = komServer.QueryAsync(absender, new GkvQueryItem(EveMeldeDatenVerfahrensKuerzel.GkvUvsVanilla, null), certificates, false, CancellationToken.None).Result;
        var package = Assert.Single(response.Packages);
        Assert.DoesNotContain(response.Flags, x => x.Weight == ExtraStandard.ExtraFlagWeight.Error);
        using (var tx = session.BeginTransaction())
        {
            // Message.Read parses the package's response data, and the import is committed before
            // the acknowledgement, so it is stored even if acknowledging fails.
            new UvStammdatenAnfrageImport(session, Message.Read(package.GetResponseData()), package).ExecuteImport();
            tx.Commit();
        }
        // Acknowledging the package's ResponseId is what makes the final query return no packages.
        komServer.AcknowledgeAsync(absender, new[] { package.ResponseId }, CancellationToken.None).Wait();

        // Clear drops cached entities so that Get reloads the member data from the database.
        session.Clear();
        var mitglied = session.Get<BerufsgenossenschaftMitgliedsdaten>(1);
        // The import moves V-4711 into VorgangsId, takes M-0815 as Mitgliedsnummer and sets
        // StammdatenVorhanden. It also stores one feedback with the single entry 0401, which is
        // trimmed because it was padded to 10.
        Assert.Equal("M-0815", mitglied.Mitgliedsnummer);
        Assert.Equal("V-4711", mitglied.VorgangsId);
        Assert.Equal(UVMessageStatus.StammdatenVorhanden, mitglied.Status);
        Assert.Equal("0401", Assert.Single(Assert.Single(mitglied.Ruckmeldungen).Gefahrentarifstellen).Nummer.Trim());
        Assert.Empty(komServer.QueryAsync(absender, new GkvQueryItem(EveMeldeDatenVerfahrensKuerzel.GkvUvsVanilla, null), certificates, false, CancellationToken.None).Result.Packages);
    }

    [Fact]
    public void FetchAll_ImportsAndAcknowledgesForTheMandantWithCertificate_AndSkipsTheOneWithout()
    {
        using var env = new Backend.Tests.Uebertragung.ExtraTestEnvironment();
        const string other = "87654321";
        env.AddReply("GkvUvsVanilla", "EUVS0000001", System.Text.Encoding.ASCII.GetBytes(Dssd01("V-4711", "M-0815") + "\r\n"));
        var (otherCertificate, _) = TestCertificates.Create($"CN=Andere,OU={other},C=DE");
        // The second sender, 87654321, gets a server folder, a certificate and reply V-4712, but
        // its Mandant 2 has no certificate entry in the database.
        var otherFolder = Path.Combine(env.ServerFolder, "senders", other);
        Directory.CreateDirectory(Path.Combine(otherFolder, "replies", "GkvUvsVanilla"));
        File.WriteAllBytes(Path.Combine(otherFolder, "sender.cer"), otherCertificate.RawData);
        File.WriteAllText(Path.Combine(otherFolder, "replies", "GkvUvsVanilla", "EUVS0000002"), Dssd01("V-4712", "M-0816") + "\r\n");
        using (var session = env.Db.Database.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            var absender = new AbsenderOnlineversand { Id = 2, Betriebsnummer = other, Name1 = "Andere" };
            session.Save(absender);
            session.Save(new Mandant { Id = 2, Name = "Ohne Zertifikat", Absender = absender });
            session.Save(new EveSettings());
            session.Save(new BerufsgenossenschaftMitgliedsdaten { Id = 1, VorgangsIdVorlaeufig = "V-4711", Jahr = 2024, Status = UVMessageStatus.Requested });
            session.Save(new BerufsgenossenschaftMitgliedsdaten { Id = 2, VorgangsIdVorlaeufig = "V-4712", Jahr = 2024, Status = UVMessageStatus.Requested });
            tx.Commit();
        }
        // The Uv filter is limited to GkvUvsVanilla and the current company is set to 1 before the
        // command runs.
        DConfiguration.SetValue("/Oluemp/ProcedureFilters/Uv", "Include", "GkvUvsVanilla");
        DConfiguration.SysCurrentCompanyId = 1;

        // The run is expected to exit with 0 even though Mandant 2 has no certificate, so that
        // Mandant is skipped rather than failing the run.
        Assert.Equal(0, Backend.Program.Main(new[] { "/fetchall:Uv" }));

        env.Load(session =>
        {
            Assert.Equal("M-0815", session.Get<BerufsgenossenschaftMitgliedsdaten>(1).Mitgliedsnummer);
            // Member 2 stays Requested because the reply for the sender without a certificate is
            // never fetched.
            Assert.Equal(UVMessageStatus.Requested, session.Get<BerufsgenossenschaftMitgliedsdaten>(2).Status);
            return 0;
        });
        // served.tsv holds one tab-separated line per served reply. There is exactly one here,
        // with the environment's sender in column 1 and 1 in column 3.
        var served = Assert.Single(File.ReadAllLines(Path.Combine(env.ServerFolder, "served.tsv"))).Split('\t');
        Assert.Equal(Backend.Tests.Uebertragung.ExtraTestEnvironment.Sender, served[1]);
        Assert.Equal("1", served[3]);
    }

    [Fact]
    public void GkvKomServer_ServerErrors_ComeBackAsErrorFlagsOnQueryAndAsProtocolErrorOnAcknowledge()
    {
        var (uri, _) = Server.Value;
        using var settings = new Backend.Tests.Settings.SettingsFolders();
        settings.SetUp();
        DConfiguration.SetAppValue("Oluemp/Extra", "UriQueryResponse", uri.ToString());
        DConfiguration.SetAppValue("Oluemp/Extra", "UriAcknowledge", uri.ToString());
        // This sender has no folder on the server, and it is queried with no certificates.
        var unregistered = new AbsenderOnlineversand { Betriebsnummer = "00000000", Name1 = "Unbekannt" };
        var komServer = new GkvKomServer();

        // A server error does not make QueryAsync fail. It returns no packages and exactly one
        // error-weight flag, with code E010.
        var response = komServer.QueryAsync(unregistered, new GkvQueryItem(EveMeldeDatenVerfahrensKuerzel.GkvUvuVanilla, null), null, false, CancellationToken.None).Result;

        Assert.Empty(response.Packages);
        Assert.Equal("E010", Assert.Single(response.Flags, x => x.Weight == ExtraStandard.ExtraFlagWeight.Error).Code);
        // AcknowledgeAsync faults instead, and Wait wraps the fault in an AggregateException whose
        // inner ExtraProtocolException carries the single E010 flag.
        var ex = Assert.Throws<AggregateException>(() => komServer.AcknowledgeAsync(unregistered, new[] { "1" }, CancellationToken.None).Wait());
        Assert.Equal("E010", Assert.Single(Assert.IsType<ExtraProtocolException>(ex.InnerException).Flags).Code);
    }

}
