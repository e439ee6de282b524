/*
 * Drives the program's send, fetch, takeover and re-provision paths end to end against a local
 * eXTra server host. ExtraTestEnvironment builds each test's world: a fresh test database with
 * sender, Mandant 1, receiving offices and certificates, a server host on a free loopback port
 * with its own folder, and app settings that point every transfer step at that host. Tests add
 * transmissions or replies through the environment, call Program.Main in-process, then read the
 * files the server received and the database rows. Disposing the environment stops the host, drops
 * the database and deletes the server folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Backend.Tests.Database;
using Eve;
using Eve.Crypt;
using Eve.DB;
using Eve.MeldeDaten;
using ExtraServer;
using NHibernate.Linq;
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
using Xunit;
using static Backend.Tests.ImportFiles;

namespace Backend.Tests.Uebertragung;

/// <summary>
/// A test database with the sender 12345678 (its certificate in the certificate store), its Mandant 1,
/// the receiving office 98765432 with its certificate, and the eXTra server stand-in on a free loopback
/// port that the settings of the transfer methods point at.
/// </summary>
internal sealed class ExtraTestEnvironment : IDisposable
{
    public const string Sender = "12345678";
    public const string Receiver = "98765432";
    /// <summary>
    /// Betriebsnummer of the DRV side. It is the receiver of DSRV messages, the euBP addressee and
    /// the OU of the certificate written as server.pfx.
    /// </summary>
    public const string Drv = "66667777";
    public const string Audited = "11223344";

    private readonly ExtraServerHost _host;

    /// <summary>
    /// With registerSender false the sender's certificate is not placed under senders/12345678 in
    /// the server folder. The refusal test uses this to get an error answer and exit code 1.
    /// </summary>
    public ExtraTestEnvironment(bool registerSender = true)
    {
        Db = new TestDatabase();
        // Binding to port 0 lets the system pick a free loopback port. The probe is stopped at
        // once so the host can use that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A unique folder per environment keeps environments from sharing received files, replies
        // or registered senders.
        ServerFolder = Path.Combine(Path.GetTempPath(), "extra-server-" + Guid.NewGuid().ToString("N"));
        _host = new ExtraServerHost(port, ServerFolder);
        _host.Start();
        // Nine URIs, three app ids times three steps, all on the probed port. Each path carries
        // the app id and the step name.
        foreach (var appId in new[] { "Oluemp/Extra", "Oluemp/Extra/Dsrv", "Oluemp/Extra/euBP" })
            foreach (var step in new[] { "SendMessage", "QueryResponse", "Acknowledge" })
                DConfiguration.SetAppValue(appId, "Uri" + step, $"http://127.0.0.1:{port}/{appId}/{step}");

        var (senderCertificate, pkcs12) = CreateCertificate($"CN=Muster GmbH,OU={Sender},C=DE");
        var (receiverCertificate, receiverPkcs12) = CreateCertificate($"CN=AOK Test,OU={Receiver},C=DE");
        // Reloaded from the PKCS#12 with its password so that this copy holds the private key. The
        // GKV takeover test decrypts the sent payload with it.
        ReceiverCertificate = new X509Certificate2(receiverPkcs12, "geheim");
        // The DRV PKCS#12 is saved with an empty password, unlike the other two.
        var (drvCertificate, drvPkcs12) = CreateCertificate($"CN=DRV,OU={Drv},C=DE", "");
        Directory.CreateDirectory(ServerFolder);
        File.WriteAllBytes(Path.Combine(ServerFolder, "server.pfx"), drvPkcs12);
        using (var session = Db.Database.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            var absender = new AbsenderOnlineversand { Id = 1, Betriebsnummer = Sender, Name1 = "Muster GmbH", Email = "versand@muster.example" };
            session.Save(absender);
            session.Save(new Mandant { Id = 1, Name = "Muster", Absender = absender });
            var pwd = new System.Security.SecureString();
            foreach (var c in "geheim") pwd.AppendChar(c);
            // The sender's entry holds its PKCS#12 bytes and the same password the PKCS#12 was
            // saved with, encrypted through CertStoreDatabase.EncryptPassword.
            session.Save(new EveCertStore
            {
                Absender = absender, CertStoreType = CertStoreDatabase.ToString(CertStoreEntryType.Certificate),
                Status = EveCertStoreStatus.Active, CertStoreBlob = pkcs12, CertStorePwd = CertStoreDatabase.EncryptPassword(pwd),
            });
            // Receiver certificates are stored as uppercase hex of their DER bytes.
            // BitConverter.ToString yields pairs such as 3A-0F, and removing the dashes leaves
            // 3A0F.
            session.Save(new EveAnnahmeAgv { AgvCert = BitConverter.ToString(receiverCertificate.RawData).Replace("-", "") });
            session.Save(new EveAnnahmeAgv { AgvCert = BitConverter.ToString(drvCertificate.RawData).Replace("-", "") });
            session.Save(new Firma { Id = 1, Betriebsnummer = Audited, Name1 = "Muster Filiale" });
            session.Save(new Annahmestelle { Betriebsnummer = Receiver, Name1 = "AOK Test" });
            tx.Commit();
        }

        if (registerSender)
        {
            Directory.CreateDirectory(Path.Combine(ServerFolder, "senders", Sender));
            File.WriteAllBytes(Path.Combine(ServerFolder, "senders", Sender, "sender.cer"), senderCertificate.RawData);
        }
    }

    public TestDatabase Db { get; }

    public string ServerFolder { get; }

    /// <summary>The receiving office's certificate with its private key.</summary>
    public X509Certificate2 ReceiverCertificate { get; }

    /// <summary>A DEÜV message of the sender (with the records given) to a receiving office, ready to be sent.</summary>
    public int AddTransmission(int fileNumber, string receiver = Receiver, params string[] records) =>
        Write(UebertragungsVerfahren.Kks, Message(fileNumber, receiver, records), $"EDEUEV{fileNumber:D7}");

    /// <summary>A DEÜV message file of the sender to a receiving office.</summary>
    public static byte[] Message(int fileNumber, string receiver, params string[] records)
    {
        // Header and trailer frame the records. For fileNumber 42 and no records, VOSZ gets
        // "0000042" plus the name padded to 30 characters, and NCSZ gets "0000042" plus the count
        // "000000000". Every line, the last included, ends in CRLF.
        var lines = new[] { Line("VOSZ", "01", fileNumber.ToString("D7") + "Muster GmbH".PadRight(30), Sender, receiver) }
            .Concat(records)
            .Concat(new[] { Line("NCSZ", "01", fileNumber.ToString("D7") + records.Length.ToString("D9"), Sender, receiver) });
        return Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>The payroll data of the audited company for the euBP server, ready to be sent.</summary>
    public int AddEuBpTransmission()
    {
        // Each record is its kennung, "EUBP ", sender and DRV numbers each padded to 15
        // characters, then fixed fields, then the record's own rest. The trailer count "000000001"
        // matches the single DSBD record.
        string EuBp(string ke, string rest) => ke + "EUBP " + Sender.PadRight(15) + Drv.PadRight(15) + "01" + "20240315120000000000" + "00" + rest;
        var data = Encoding.ASCII.GetBytes(string.Join("\r\n",
            EuBp("VOSZ", "0000042" + "Muster GmbH".PadRight(30)),
            EuBp("DSBD", Audited.PadRight(15) + "AZ-42".PadRight(20)),
            EuBp("NCSZ", "0000042" + "000000001")) + "\r\n");
        return Write(UebertragungsVerfahren.ExtraEuBp, data, "EEUBP0000042");
    }

    public int Write(UebertragungsVerfahren verfahren, byte[] data, string name)
    {
        using var session = Db.Database.SessionFactory.OpenSession();
        using var tx = session.BeginTransaction();
        // The transmission is stored ready to send for Mandant 1, and only its id is kept. The
        // commit is needed so that Program.Main, run afterwards, finds the row.
        var id = session.WriteDatenSendung(verfahren, EveVersandStatus.ZumVersandBereit, EveFileInfo.FromBytes(data, name), session.Get<Mandant>(1), Guid.NewGuid(), 0).EveDatenSendungId;
        tx.Commit();
        return id;
    }

    /// <summary>A reply waiting on the server for the sender.</summary>
    public void AddReply(string procedure, string name, byte[] data)
    {
        // Replies sit under senders/12345678/replies/<procedure>/<name>, the procedure being the
        // one the fetch command names.
        var folder = Path.Combine(ServerFolder, "senders", Sender, "replies", procedure);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name), data);
    }

    public string[] Received()
    {
        var folder = Path.Combine(ServerFolder, "received");
        // Contents are ordered by file path so tests can index them. The result is empty when the
        // server has not yet created its received folder.
        return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(x => x).Select(File.ReadAllText).ToArray() : new string[0];
    }

    /// <summary>
    /// Opens no transaction, so a query that changes data must flush itself, as the takeover and
    /// sequence tests do.
    /// </summary>
    public T Load<T>(Func<NHibernate.ISession, T> query)
    {
        using var session = Db.Database.SessionFactory.OpenSession();
        return query(session);
    }

    /// <summary>The keys of the sender, the receiving office and the DSRV, made once per test run as that takes time.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, AsymmetricCipherKeyPair> Keys =
        new System.Collections.Concurrent.ConcurrentDictionary<string, AsymmetricCipherKeyPair>();

    private static (X509Certificate2 Certificate, byte[] Pkcs12) CreateCertificate(string subject, string password = "geheim")
    {
        // Key pairs are cached per subject for the whole run and shared by all environments, so
        // only the certificate around the key is new each time. With concurrent callers the
        // factory may run more than once, but one pair is kept.
        var keys = Keys.GetOrAdd(subject, _ =>
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair();
        });
        var certGenerator = new X509V3CertificateGenerator();
        // The tick count gives each certificate made from a cached key its own serial number.
        certGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
        certGenerator.SetSubjectDN(new X509Name(subject));
        certGenerator.SetIssuerDN(new X509Name(subject));
        certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certGenerator.SetPublicKey(keys.Public);
        var certificate = certGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
        var pkcs12 = new MemoryStream();
        store.Save(pkcs12, password.ToCharArray(), new SecureRandom());
        return (new X509Certificate2(certificate.GetEncoded()), pkcs12.ToArray());
    }

    /// <summary>
    /// The host is stopped before the database is dropped and its folder is deleted, with
    /// everything inside it.
    /// </summary>
    public void Dispose()
    {
        _host.Dispose();
        Db.Dispose();
        Directory.Delete(ServerFolder, true);
    }
}

public class UebertragungTests
{
    /// <summary>
    /// Runs the program in this process, so settings changed by a test through DConfiguration apply
    /// to the command.
    /// </summary>
    private static int Run(params string[] args) => Program.Main(args);

    [Fact]
    public void GkvSend_OfTwoFiles_GoesToTheCommunicationServerAndIsRecorded()
    {
        using var env = new ExtraTestEnvironment();
        var first = env.AddTransmission(42);
        var second = env.AddTransmission(43);

        // Each send is a separate program run. Received() sorted by name must show file 42 first
        // and file 43 second.
        Assert.Equal(0, Run("/send:" + first));
        Assert.Equal(0, Run("/send:" + second));

        var received = env.Received();
        Assert.Equal(2, received.Length);
        Assert.Contains("EDEUEV0000042", received[0]);
        Assert.Contains("EDEUEV0000043", received[1]);
        // Both transmissions must end as GKV applications in status Final1, with one successful
        // transfer each and the communication server recorded as destination.
        env.Load(session =>
        {
            foreach (var id in new[] { first, second })
            {
                var sendung = DbOperation.GetDatenSendungById(session, id);
                Assert.Equal(EveVersandStatus.Final1, sendung.VersandStatus);
                Assert.Equal(EveUebertragungsVerfahren.EveUvSvAntrag, sendung.Verfahren);
                Assert.True(Assert.Single(sendung.Uebertragungen).Erfolg);
                Assert.Equal("Kom-Server", sendung.ProtocolEntry.DestinationEmail);
            }
            return 0;
        });
    }

    [Fact]
    public void TakenOverGkvMessage_IsSentToTheCommunicationServerEncryptedForItsReceiver()
    {
        using var env = new ExtraTestEnvironment();
        env.Load(session =>
        {
            session.Save(new EveImport { Mandant = session.Load<Mandant>(1), Status = EveImportStatus.Created, Method = EveMeldeDatenVerfahrensKuerzel.GKVD,
                Data = ExtraTestEnvironment.Message(42, ExtraTestEnvironment.Receiver), FileName = "EGKVD0000042", Created = DateTime.Now });
            session.Flush();
            return 0;
        });

        // The takeover turns the Created import into the single EveDatenSendung queried next.
        Assert.Equal(0, Run("/takeover"));
        var id = env.Load(session =>
        {
            // Released for sending, as the payroll program does with a prepared transmission.
            var sendung = session.Query<EveDatenSendung>().Single();
            sendung.VersandStatus = EveVersandStatus.ZumVersandBereit;
            session.Flush();
            return sendung.EveDatenSendungId;
        });
        Assert.Equal(0, Run("/send:" + id));

        // The server receives an XML request. The plain message must come back from the Base64
        // element only through decryption with the receiving office's private key, and it must
        // start with the VOSZ header.
        var request = XDocument.Parse(Assert.Single(env.Received()));
        Assert.Contains(request.Descendants(), x => x.Name.LocalName == "ReceiverID" && x.Value == "19878051");
        var data = Convert.FromBase64String(request.Descendants().Single(x => x.Name.LocalName == "Base64CharSequence").Value);
        Assert.StartsWith("VOSZ", Encoding.ASCII.GetString(CryptSv.DecryptMessage(data, new[] { env.ReceiverCertificate })));
    }

    [Fact]
    public void DsrvSend_OfAMessageWithPensionInsuranceRecords_GoesToTheDsrv()
    {
        using var env = new ExtraTestEnvironment();
        // A DSME record addressed to the DRV makes this a pension insurance message, sent through
        // the DSRV methods rather than the communication server.
        var id = env.AddTransmission(42, ExtraTestEnvironment.Drv,
            Line("DSME", "04", "65170839J003" + "20" + "".PadRight(20) + "NNN", ExtraTestEnvironment.Sender, ExtraTestEnvironment.Drv));

        Assert.Equal(0, Run("/send:" + id));

        Assert.Contains(ExtraTestEnvironment.Drv, Assert.Single(env.Received()));
        env.Load(session =>
        {
            var sendung = DbOperation.GetDatenSendungById(session, id);
            Assert.Equal(EveUebertragungsVerfahren.EveUvSvMeldung, sendung.Verfahren);
            // After a DSRV send the transmission stays InBearbeitung, where the GKV send test
            // reaches Final1.
            Assert.Equal(EveVersandStatus.InBearbeitung, sendung.VersandStatus);
            Assert.Equal("DSRV-Server", sendung.ProtocolEntry.DestinationEmail);
            return 0;
        });
    }

    [Fact]
    public void EuBpSend_DeliversThePayrollDataEncryptedToTheEuBpServer()
    {
        using var env = new ExtraTestEnvironment();
        var id = env.AddEuBpTransmission();

        Assert.Equal(0, Run("/send:" + id));

        var request = Assert.Single(env.Received());
        Assert.Contains("TransformedData", request);
        // The audited company's Betriebsnummer is in the plain data, so its absence from the
        // request shows the payload went out transformed.
        Assert.DoesNotContain(ExtraTestEnvironment.Audited, request);
        env.Load(session =>
        {
            var sendung = DbOperation.GetDatenSendungById(session, id);
            Assert.Equal(EveVersandStatus.Sended, sendung.VersandStatus);
            Assert.True(Assert.Single(sendung.Uebertragungen).Erfolg);
            return 0;
        });
    }

    [Fact]
    public void Send_OfAMessageOfAnotherSenderThanTheCertificateHolder_IsRefused_WhateverItsId()
    {
        using var env = new ExtraTestEnvironment();
        // Restarting the id sequence makes the id this write receives a known value, which the
        // assertion below pins.
        env.Load(session => session.CreateSQLQuery("ALTER SEQUENCE EVE_ID RESTART WITH 91").ExecuteUpdate());
        // Swapping the sender number for 99999999 makes the message's sender differ from the
        // holder of the stored certificate.
        var data = Encoding.ASCII.GetString(ExtraTestEnvironment.Message(42, ExtraTestEnvironment.Receiver)).Replace(ExtraTestEnvironment.Sender, "99999999");
        var id = env.Write(UebertragungsVerfahren.Kks, Encoding.ASCII.GetBytes(data), "EDEUEV0000042");
        Assert.Equal(93, id);

        // The exit code is not checked here. The test only requires that nothing reaches the
        // server.
        Run("/send:" + id);

        Assert.Empty(env.Received());
    }

    [Fact]
    public void Send_OfAProcedureTheFilterSwitchesOff_SendsNothing()
    {
        using var env = new ExtraTestEnvironment();
        var id = env.AddTransmission(42);
        // Excluding DEUEV in the Send section switches the procedure off. The run still exits with
        // 0 and leaves the transmission ready to send.
        DConfiguration.SetValue("/Oluemp/ProcedureFilters/Send", "Exclude", "DEUEV");

        Assert.Equal(0, Run("/send:" + id));

        Assert.Empty(env.Received());
        Assert.Equal(EveVersandStatus.ZumVersandBereit, env.Load(session => DbOperation.GetDatenSendungById(session, id).VersandStatus));
    }

    [Fact]
    public void Send_TheServerRefusesWithAnExtraError_LeavesTheTransmissionToBeSent()
    {
        // With the sender unregistered the server answers with an error. The program must then
        // exit with 1 without recording a transfer or changing the status.
        using var env = new ExtraTestEnvironment(registerSender: false);
        var id = env.AddTransmission(42);

        Assert.Equal(1, Run("/send:" + id));

        env.Load(session =>
        {
            var sendung = DbOperation.GetDatenSendungById(session, id);
            Assert.Equal(EveVersandStatus.ZumVersandBereit, sendung.VersandStatus);
            Assert.Empty(sendung.Uebertragungen);
            return 0;
        });
    }

    [Fact]
    public void Fetch_ImportsAReplyAndAcknowledgesIt()
    {
        using var env = new ExtraTestEnvironment();
        env.AddReply("VSANRS", "EDEUEV0000042", Message(Dsvv("65170839J003")));

        // Fetches for Mandant 1, transfer method Gkv and procedure VSANRS, matching the reply
        // folder used above.
        Assert.Equal(0, Run("/fetch:1,Gkv,VSANRS"));

        Assert.Equal("65170839J003", env.Load(session => session.Query<EveSvnr>().Single().Versicherungsnummer));
        var feedback = env.Load(session => session.Query<EveServerFeedback>().Single());
        Assert.False(feedback.IsAckRequired);
        // The last request the server received must be the acknowledgement, and the stored
        // feedback then no longer requires one.
        Assert.Contains("ConfirmationOfReceipt", env.Received().Last());

        // A second fetch must not import the same reply again, so the count of insurance numbers
        // stays at 1.
        Assert.Equal(0, Run("/fetch:1,Gkv,VSANRS"));
        Assert.Equal(1, env.Load(session => session.Query<EveSvnr>().Count()));
    }

    [Fact]
    public void DsrvFetch_TakesInTheReplyToASentMessage_AndAcknowledgesItOnce()
    {
        using var env = new ExtraTestEnvironment();
        var id = env.AddTransmission(42, ExtraTestEnvironment.Drv,
            Line("DSME", "04", "65170839J003" + "20" + "".PadRight(20) + "NNN", ExtraTestEnvironment.Sender, ExtraTestEnvironment.Drv));
        // The message is sent first so that the fetched reply has a transmission to attach to.
        Assert.Equal(0, Run("/send:" + id));
        env.AddReply("DEUEV", "EDEUEV0000042", Message(Dsvv("65170839J003")));

        Assert.Equal(0, Run("/fetch:1,Dsrv,DEUEV"));

        // The reply moves the sent transmission to status Response.
        Assert.Equal(EveVersandStatus.Response, env.Load(session => DbOperation.GetDatenSendungById(session, id).VersandStatus));
        Assert.False(env.Load(session => session.Query<EveServerFeedback>().Single()).IsAckRequired);
        Assert.Contains("ConfirmationOfReceipt", env.Received().Last());

        // A repeated fetch adds no second feedback row, so the reply is acknowledged and stored
        // once.
        Assert.Equal(0, Run("/fetch:1,Dsrv,DEUEV"));
        Assert.Equal(1, env.Load(session => session.Query<EveServerFeedback>().Count()));
    }

    [Fact]
    public void ReProvision_IsRefusedWhereTheCommunicationServerTakesTheMessage()
    {
        using var env = new ExtraTestEnvironment();
        var id = env.AddTransmission(42);

        // While the GKV communication server setting is active, re-provision is refused and the
        // reason names that server.
        var info = env.Load(session => EveMain.Instance.UeberpruefeErneuteBereitstellung(DbOperation.GetDatenSendungById(session, id)));
        Assert.False(info.Erlaubt);
        Assert.Contains("GKV-Kommunikations-Server", info.Grund);

        // Switching the setting off in the same test turns the answer for the same transmission to
        // allowed.
        DConfiguration.OluempActivateGkvKomServer = false;
        info = env.Load(session => EveMain.Instance.UeberpruefeErneuteBereitstellung(DbOperation.GetDatenSendungById(session, id)));
        Assert.True(info.Erlaubt);
    }

    [Theory]
    [InlineData(EveMeldeDatenVerfahrensKuerzel.GkvMediDaten, EveVersandStatus.InArbeit, true)]
    [InlineData(EveMeldeDatenVerfahrensKuerzel.DasteuerDatensatz, EveVersandStatus.InArbeit, false)]
    [InlineData(EveMeldeDatenVerfahrensKuerzel.DasteuerDatensatz, EveVersandStatus.Versendet, true)]
    [InlineData(EveMeldeDatenVerfahrensKuerzel.LvConduitRue, EveVersandStatus.Versendet, false)]
    public void ReProvision_ByProcedure(EveMeldeDatenVerfahrensKuerzel kuerzel, EveVersandStatus status, bool allowed)
    {
        // An unsaved transmission with only its status and procedure set is enough for the check.
        // Each row pairs procedure and status with the expected answer: GkvMediDaten is allowed
        // InArbeit, DasteuerDatensatz only once Versendet, and LvConduitRue is refused even when
        // Versendet.
        var sendung = new EveDatenSendung { VersandStatus = status, MeldeDaten = new EveMeldeDaten { VerfahrensKuerzel = kuerzel } };
        Assert.Equal(allowed, EveMain.Instance.UeberpruefeErneuteBereitstellung(sendung).Erlaubt);
    }
}
