/*
 * Tests the reporting-data layer of Eve. It parses fixed-width DEÜV and EuBP message files into
 * header fields and typed records, and reads display texts, receiving-office certificate details,
 * certificate periods and container names. On a TestDatabase it checks stored sender certificates,
 * writing and rereading a transmission, and whether a sender's setup counts as complete. Records
 * are built by padding each field to its fixed width, so every offset in the parser depends on
 * these exact lengths. Each database test opens its own TestDatabase. The setup test also sets the
 * global DSystem.ServiceProvider and clears it in finally.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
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
using Microsoft.Extensions.DependencyInjection;
using Quanedex.Common;
using Quanedex.Common.Database;
using Quanedex.Entities;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;
using Xunit;

namespace Backend.Tests.Eve;

public class EveDataTests
{
    private const string Header = "DEUEV123456780000000987654320000002024031512000000000000";

    /// <summary>
    /// Builds one record: the four-character key, then DEUEV, then sender 12345678 and receiver
    /// 98765432 each padded to 15, then the version in vernr (01 or 02 here), a timestamp that the
    /// test expects read as 2024-03-15 12:00, two zeros and the record body.
    /// </summary>
    private static string Line(string ke, string vernr, string rest) =>
        ke + "DEUEV" + "12345678".PadRight(15) + "98765432".PadRight(15) + vernr + "20240315120000000000" + "00" + rest;

    /// <summary>
    /// Four records joined by CRLF with a trailing CRLF: VOSZ with file number 0000042, a
    /// version-01 DSKK with pension number, flag J and a DBNA name block, a version-02 DSKK with a
    /// blank 12-character pension number, flag N and a DBFE error block, and NCSZ.
    /// </summary>
    private static readonly string DskkMessage = string.Join("\r\n",
        Line("VOSZ", "01", "0000042" + "Muster GmbH".PadRight(30)),
        Line("DSKK", "01", "11111111".PadRight(15) + "P-17".PadRight(20) + "12150380M001" + "J" + "DBNA" + "Muster".PadRight(30) + "Max".PadRight(30)),
        Line("DSKK", "02", "22222222".PadRight(15) + "P-18".PadRight(20) + "".PadRight(12) + "N" + "DBFE" + "DSKK010 Fehler".PadRight(60)),
        Line("NCSZ", "01", "0000042" + "000000004")) + "\r\n";

    [Fact]
    public void MessageFile_IsReadIntoItsHeaderDataAndRecords()
    {
        // The file name EDME0000042 and the DME procedure are passed with the raw bytes. The 42 in
        // the file name matches the number in the VOSZ and NCSZ records.
        var info = MessageInfo.Create(Encoding.ASCII.GetBytes(DskkMessage), "EDME0000042", EveMeldeDatenVerfahrensKuerzel.DME);

        Assert.Equal(42, info.Dateinummer);
        // The receiver number comes from the second padded header field, with its padding removed.
        Assert.Equal("98765432", info.EmpfaengerBetriebsnummer);
        Assert.Equal(new DateTime(2024, 3, 15, 12, 0, 0), info.Erstellungsdatum);
        // Assert.Single checks that there is exactly one version-01 DSKK and returns it. The
        // record with flag J is expected to have MMNA true.
        var dskk = Assert.Single(info.Message.DSKKV01);
        Assert.True(dskk.MMNA);
        Assert.Equal("Muster", dskk.DBNA.FMNA);
        // The version-02 record's DBFE block becomes a list of errors, and each error text comes
        // back without its 60-character padding.
        Assert.Equal("DSKK010 Fehler", Assert.Single(info.Message.DSKKV02).DBFE.Single().FE);
        // Datensaetze counts every record, including VOSZ and NCSZ, which gives four here.
        Assert.Equal(4, info.Message.Datensaetze.Count());
    }

    [Fact]
    public void EuBpReply_IsReadWithItsKind_Errors_AndCorrections()
    {
        // Works like Line, with three differences: the procedure field is padded to five, the
        // number in the sender position is 66667777 with 12345678 in the receiver position, and
        // the version is always 01.
        string EuBp(string ke, string vf, string rest) =>
            ke + vf.PadRight(5) + "66667777".PadRight(15) + "12345678".PadRight(15) + "01" + "20240315120000000000" + "00" + rest;
        // One status reply made of six records. VOSZ carries its own DBFE block. DSST carries file
        // reference 4711 and a 200-character text. DSKR names the person, DSUM points to original
        // record 815, and DSGM carries an amount, an empty 12-character field, a period and a DBFE
        // error. NCSZ closes the file.
        var text = string.Join("\r\n",
            EuBp("VOSZ", "EUBPS", "0000007" + "DRV".PadRight(30) + "DBFE" + "NCSZH10 ok".PadRight(60)),
            EuBp("DSST", "EUBPS", "4711".PadRight(20) + "S02" + "Prüfung abgeschlossen".PadRight(200)),
            EuBp("DSKR", "EUBPS", "11111111".PadRight(15) + "P-17".PadRight(20) + "12150380M001"),
            EuBp("DSUM", "EUBPS", "815".PadRight(20)),
            EuBp("DSGM", "EUBPS", "1111" + "87654321".PadRight(15) + "000000123.45" + "".PadRight(12) + "20230101" + "20231231" + "DBFE" + "DSGM001 Zeitraum".PadRight(60)),
            EuBp("NCSZ", "EUBPS", "0000007" + "000000005"));

        // Encoding 28591 is ISO-8859-1, which writes each character as one byte, so the ü in the
        // DSST text does not shift later offsets. FromBytes gets only the bytes and the EEAL name
        // and is expected to return an EuBpPayloadInfo.
        var file = Assert.IsType<global::Eve.MeldeDaten.EuBp.EuBpPayloadInfo>(EveFileInfo.FromBytes(Encoding.GetEncoding(28591).GetBytes(text), "EEAL0000007"));

        Assert.Equal(global::Eve.MeldeDaten.EuBp.EuBpPayloadType.Statusmeldung, file.EuBpType);
        Assert.Equal("4711", file.Statusmeldung.AktenzeichenAbsender);
        // Only the DSGM's DBFE is listed in Fehler. The DBFE text inside VOSZ does not count as an
        // error.
        Assert.Equal("DSGM001 Zeitraum", Assert.Single(file.Fehler).FE);
        // DSKR, DSUM and DSGM are grouped into one correction: DSKR gives the person, DSUM the
        // original record id and DSGM the feedback entry.
        var korrektur = Assert.Single(file.Korrekturen);
        Assert.Equal("P-17", korrektur.Korrektur.Personalnummer);
        Assert.Equal("815", Assert.Single(korrektur.Ursprungsmeldung.Ursprungsmeldungen).DatensatzId);
        var rueck = Assert.Single(korrektur.Korrektur.Rueckmeldungen);
        // 000000123.45 parses to 123.45m. The following blank 12-character field comes back as
        // null rather than zero, and 20231231 becomes ZeitraumEnde.
        Assert.Equal(123.45m, rueck.EntgeltdifferenzGsv);
        Assert.Null(rueck.EntgeltdifferenzRentenberechnung);
        Assert.Equal(new DateTime(2023, 12, 31), rueck.ZeitraumEnde);
    }

    [Fact]
    public void DisplayText_OfATransmission_NamesItsProcedure()
    {
        // The display text is built from the procedure short name, and its wording differs per
        // procedure, as the DEUEV and UV cases show.
        var sendung = new EveDatenSendung { MeldeDaten = new EveMeldeDaten { VerfahrensKuerzel = EveMeldeDatenVerfahrensKuerzel.DEUEV } };
        Assert.Equal("Versand einer DEÜV-Meldung", sendung.GetFixedSendMessageType());
        sendung.MeldeDaten.VerfahrensKuerzel = EveMeldeDatenVerfahrensKuerzel.UV;
        Assert.Equal("Versand der Daten des UV-Verfahrens", sendung.GetFixedSendMessageType());
    }


    [Fact]
    public void CertificateInfo_OfAReceivingOffice_IsReadFromItsCertificate()
    {
        var (certificate, _) = TestCertificates.Create("C=DE,O=Trust Center,OU=Firma,OU=12345678,CN=AOK Test");
        // AgvCert holds the certificate's DER bytes as uppercase hex without separators.
        // BitConverter.ToString joins bytes with dashes, so those are removed.
        var agv = new EveAnnahmeAgv { AgvCert = BitConverter.ToString(certificate.RawData).Replace("-", "") };

        var info = agv.GetCertInfo();

        // CnName comes from CN. OuBetrNummer is taken from the OU holding the eight-digit number,
        // not from the first OU, Firma.
        Assert.Equal("AOK Test", info.CnName);
        Assert.Equal("12345678", info.OuBetrNummer);
        Assert.Equal(2048, info.PubKeySize);
        Assert.Equal(certificate.SerialNumber, info.SerienNummer);
    }

    [Fact]
    public void CertificatePeriod_CountsTheDaysBetweenTheDates()
    {
        // The period is given in years, months and remaining days: 2020-01-15 to 2023-03-10
        // reaches 2023-02-15 after 3 years and 1 month, and February 2023 leaves 13 plus 10 days.
        Assert.Equal("3 Jahr(e), 1 Monat(e) 23 Tag(e)", CertInfo.GetPeriod(new DateTime(2020, 1, 15), new DateTime(2023, 3, 10)));
        // Swapping the dates gives the same positive period as 2023-01-10 to 2023-03-15.
        Assert.Equal("0 Jahr(e), 2 Monat(e) 5 Tag(e)", CertInfo.GetPeriod(new DateTime(2023, 3, 15), new DateTime(2023, 1, 10)));
        // 2023-01-31 to 2023-03-01 is expected as 1 month 1 day, so a month counted from January
        // 31 ends on February 28.
        Assert.Equal("0 Jahr(e), 1 Monat(e) 1 Tag(e)", CertInfo.GetPeriod(new DateTime(2023, 1, 31), new DateTime(2023, 3, 1)));
    }

    [Fact]
    public void ContainerName_RebuiltFromAFileName_IsTheCanonicalName()
    {
        // The extension is dropped and the rest uppercased to give the container name.
        Assert.Equal("EEAU0000042", "eeau0000042.xml".GetDataContainerName());
    }

    /// <summary>
    /// Tenant accessor that returns the Mandant with id 1, the one the certificate test saves.
    /// </summary>
    private sealed class FirstTenant : Quanedex.Global.ITenantAccessor
    {
        public Mandant GetTenant(NHibernate.ISession session) => session.Get<Mandant>(1);
    }

    [Fact]
    public void SenderCertificates_FromTheStore_DecryptAMessageEncryptedForThem()
    {
        // The second value from TestCertificates.Create is stored as CertStoreBlob. It must hold
        // the private key, since decryption below succeeds with what is loaded from it.
        var (certificate, pkcs12) = TestCertificates.Create("CN=Sender,OU=12345678,C=DE");
        using var db = new TestDatabase();
        using var session = db.Database.SessionFactory.OpenSession();
        using var tx = session.BeginTransaction();
        var absender = new AbsenderOnlineversand { Id = 1, Betriebsnummer = "12345678" };
        session.Save(absender);
        var mandant = new Mandant { Id = 1, Name = "Test", Absender = absender };
        session.Save(mandant);
        // SecureString has no constructor that takes a string, so the password is appended one
        // character at a time.
        var pwd = new System.Security.SecureString();
        foreach (var c in "geheim") pwd.AppendChar(c);
        session.Save(new EveCertStore
        {
            Absender = absender, CertStoreType = CertStoreDatabase.ToString(CertStoreEntryType.Certificate),
            Status = EveCertStoreStatus.Active, CertStoreBlob = pkcs12, CertStorePwd = CertStoreDatabase.EncryptPassword(pwd),
        });
        tx.Commit();

        // Through FirstTenant the accessor reaches Mandant 1 and its Absender. That Absender's
        // stored entry is expected back as the sender certificate, with the same thumbprint.
        var certificates = new global::Eve.EveServices.DefaultOstcCertificatesAccessor(db.Database.SessionFactory, new FirstTenant())
            .GetOstcCertificates();

        Assert.Equal(certificate.Thumbprint, certificates.SenderCertificate.Thumbprint);
        // The round trip works only if DecryptionCertificates contain the private key that matches
        // the certificate used for encryption.
        var encrypted = CryptSv.EncryptMessage(Encoding.ASCII.GetBytes("VOSZ..."), certificate, null);
        Assert.Equal("VOSZ...", Encoding.ASCII.GetString(CryptSv.DecryptMessage(encrypted, certificates.DecryptionCertificates)));
        using var tx2 = session.BeginTransaction();
        // CreateCert adds a second active entry for the same Absender. Flush writes it to the
        // database so LoadCert's lookup can find it.
        session.Save(CertStoreDatabase.CreateCert(absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active));
        session.Flush();
        var loaded = CertStoreDatabase.LoadCert(session, absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active, true);
        // LoadCert called with true reports WasFixed and returns an entry with no blob.
        // OstcCertStore still resolves the sender's certificate to the thumbprint of the first
        // entry.
        Assert.True(loaded.WasFixed);
        Assert.Null(loaded.CertStoreEntry.CertStoreBlob);
        Assert.Equal(certificate.Thumbprint, new OstcCertStore(session, absender).GetCertificate(Quanedex.Common.OSTC.SenderId.FromId("12345678")).Thumbprint);
        // A sender with no stored entries gives an empty list rather than an exception.
        Assert.Empty(new OstcCertStore(session, new AbsenderOnlineversand { Id = 2, Betriebsnummer = "99" }).GetCertificates(Quanedex.Common.OSTC.SenderId.FromId("99")));
    }

    [Fact]
    public void Transmission_IsWrittenFromAMessageFile_AndReadBack()
    {
        using var db = new TestDatabase();
        int id;
        var operationId = Guid.NewGuid();
        // The transmission is written and committed in one session and read in a new one, so the
        // asserts check what reached the database, not the first session's cache.
        using (var session = db.Database.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            var mandant = new Mandant { Id = 1, Name = "Test" };
            session.Save(mandant);
            // This Annahmestelle has the message's receiver number 98765432. It supplies the
            // receiver name and e-mail that the stored transmission and its protocol entry are
            // expected to carry.
            session.Save(new Annahmestelle { Betriebsnummer = "98765432", Name1 = "AOK Test", Email = "aok@example.org" });
            var info = MessageInfo.Create(Encoding.ASCII.GetBytes(DskkMessage), "EDME0000042", EveMeldeDatenVerfahrensKuerzel.DME);

            // The transfer method goes in as Kks and is expected back as EveUvGkvKomServer in
            // Verfahren.
            id = global::Eve.DB.DbOperation.WriteDatenSendung(session, UebertragungsVerfahren.Kks, EveVersandStatus.Prepared, info, mandant, operationId, 0).EveDatenSendungId;
            tx.Commit();
        }

        using (var session = db.Database.SessionFactory.OpenSession())
        {
            var sendung = global::Eve.DB.DbOperation.GetDatenSendungById(session, id);
            Assert.Equal(EveUebertragungsVerfahren.EveUvGkvKomServer, sendung.Verfahren);
            Assert.Equal(operationId, sendung.OperationId);
            // DateiNummer is stored as the six-digit 000042, while the records carry the
            // seven-digit 0000042.
            Assert.Equal("000042", sendung.MeldeDaten.DateiNummer);
            Assert.Equal("AOK Test", sendung.MeldeDaten.EmpfaengerName);
            Assert.Equal("SvImport", sendung.ProtocolEntry.Action);
            Assert.Equal("aok@example.org", sendung.ProtocolEntry.DestinationEmail);
            // The stored bytes and file name are parsed again and must give back a MessageInfo
            // with the same DSKK data.
            var file = EveFileInfo.FromBytes(sendung.MeldeDaten.Daten, sendung.MeldeDaten.DateiName);
            Assert.Equal("Muster", Assert.IsType<MessageInfo>(file).Message.DSKKV01.Single().DBNA.FMNA);
            // An id with no transmission returns null rather than throwing.
            Assert.Null(global::Eve.DB.DbOperation.GetDatenSendungById(session, id + 1000));
        }
    }

    [Fact]
    public void SendersSetUp_IsComplete_WithCompanyNumberAndSettings_AndCurrentReceiverCertificates()
    {
        using var db = new TestDatabase();
        // The checks run with the process-wide DSystem.ServiceProvider pointing at this test's
        // database and a receiver-certificate store on it. The finally block sets it back to null
        // so later tests do not use it.
        DSystem.ServiceProvider = new ServiceCollection()
            .AddSingleton<IDatabase>(db.Database)
            .AddSingleton<IReceiverCertificatesStore>(new DefaultReceiverCertificatesStore(db.Database))
            .BuildServiceProvider();
        try
        {
            using var session = db.Database.SessionFactory.OpenSession();
            var absender = new AbsenderOnlineversand { Id = 1, Betriebsnummer = "12345678" };
            var mandant = new Mandant { Id = 1, Absender = absender };
            var eve = EveMain.Instance;

            // Before anything is saved, the sender is not configured, the receiving-office
            // certificate counts as too old, and there is no ITSG certificate.
            Assert.False(eve.IsEveConfiguredFor(session, absender));
            Assert.True(eve.IsReceivingOfficeCertificateTooOldFor(session, absender));
            Assert.False(eve.HasItsgCertificateFor(session, mandant));

            session.Save(absender);
            // Together, the EveSettings row, a receiving-office certificate and an active
            // certificate entry for the Absender flip all three checks. Flush writes them before
            // the checks query.
            session.Save(new EveSettings());
            var (certificate, _) = TestCertificates.Create("CN=AOK Test,OU=98765432,C=DE");
            session.Save(new EveAnnahmeAgv { AgvCert = BitConverter.ToString(certificate.RawData).Replace("-", "") });
            session.Save(CertStoreDatabase.CreateCert(absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active));
            session.Flush();

            Assert.True(eve.IsEveConfiguredFor(session, absender));
            // A Betriebsnummer of a single space counts as missing, so that sender is not
            // configured even though settings exist.
            Assert.False(eve.IsEveConfiguredFor(session, new AbsenderOnlineversand { Betriebsnummer = " " }));
            Assert.False(eve.IsReceivingOfficeCertificateTooOldFor(session, absender));
            Assert.True(eve.HasItsgCertificateFor(session, mandant));
        }
        finally
        {
            DSystem.ServiceProvider = null;
        }
    }
}
