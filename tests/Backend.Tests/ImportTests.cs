/*
 * Holds two test classes. ImportTests checks parsing without a database: XmlPayloadInfo reads
 * header values from XML payloads, and SvnrImport keeps only numbers whose check digit holds.
 * ImportDatabaseTests runs each reply handler against its own TestDatabase. InTransaction opens a
 * session, runs the work, commits and returns the result, so each arrange, act and assert step
 * sees what the previous one committed. The tests seed entities, build reply files with
 * ImportFiles, hand them to a handler and then query the stored replies, statuses and protocol
 * entries.
 */
using System;
using System.Linq;
using System.Text;
using Backend.Tests.Database;
using Eve.MeldeDaten;
using NHibernate.Linq;
using Quanedex.Entities;
using Xunit;
using static Backend.Tests.ImportFiles;

namespace Backend.Tests;

public class ImportTests
{
    [Fact]
    public void XmlReply_HeaderIsReadFromThePayload()
    {
        // The bool result is ignored; the fixed name is expected to parse.
        MessageFileName.TryParse("EA1S0000042.xml", out var name);

        // Sender, receiver, creator name and creation time are all taken from the XML elements of
        // the payload.
        var info = new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15T12:00:00"), EveMeldeDatenVerfahrensKuerzel.A1S);

        Assert.Equal("66667777", info.AbsenderBetriebsnummer);
        Assert.Equal("12345678", info.EmpfaengerBetriebsnummer);
        Assert.Equal("DRV", info.AbsenderName);
        Assert.Equal(new DateTime(2024, 3, 15, 12, 0, 0), info.Erstellungsdatum);
        // Two identical payloads match, while payloads that differ only by one second in their
        // creation time do not, so the creation time takes part in the comparison.
        Assert.True(info.MatchesResponse(new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15T12:00:00"), EveMeldeDatenVerfahrensKuerzel.A1S)));
        Assert.False(info.MatchesResponse(new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15T12:00:01"), EveMeldeDatenVerfahrensKuerzel.A1S)));
    }

    [Fact]
    public void XmlReply_OfEau_WithoutCreationDate_GetsTheYear2000()
    {
        MessageFileName.TryParse("EEAR0000007.xml", out var name);
        // The root is AGTOS_V and there is no Datum_Erstellung element.
        var data = Encoding.UTF8.GetBytes("<AGTOS_V><Absendernummer>11111111</Absendernummer><Empfaengernummer>12345678</Empfaengernummer></AGTOS_V>");

        var info = new XmlPayloadInfo(name, data, EveMeldeDatenVerfahrensKuerzel.EAR);

        Assert.Equal("11111111", info.AbsenderBetriebsnummer);
        // With no creation date in the payload, the info reports 1 January 2000.
        Assert.Equal(new DateTime(2000, 1, 1), info.Erstellungsdatum);
    }

    [Fact]
    public void XmlReply_ThatCannotBeRead_IsRefused()
    {
        MessageFileName.TryParse("EA1S0000042.xml", out var name);

        // A fixed-width DEUEV text message is not readable as XML and throws.
        Assert.Throws<InvalidOperationException>(() => new XmlPayloadInfo(name, Message(Dsvv("65170839J003")), EveMeldeDatenVerfahrensKuerzel.A1S));
        // A readable rvBEA payload is refused too when it is given the procedure DME instead of
        // A1S.
        Assert.Throws<InvalidOperationException>(() => new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15"), EveMeldeDatenVerfahrensKuerzel.DME));
    }

    [Fact]
    public void SvNumberReply_TakesOverOnlyNumbersWithACorrectCheckDigit()
    {
        // The two DSVV records differ only in their last character; only J003 passes the check
        // digit.
        var file = MessageInfo.Create(Message(Dsvv("65170839J003"), Dsvv("65170839J004")), "EDEUEV0000042", EveMeldeDatenVerfahrensKuerzel.DEUEV);

        // Uses an empty certificate array.
        var import = new SvnrImport(new Mandant(), file, DatenHerkunft.Server, "EDEUEV0000042", file.Verfahren, Array.Empty<System.Security.Cryptography.X509Certificates.X509Certificate2>());

        // AnzahlDatensaetze counts both records, while AnzahlEingelesen and Svnr hold only the
        // accepted one.
        Assert.Equal(2, import.AnzahlDatensaetze);
        Assert.Equal(1, import.AnzahlEingelesen);
        var svnr = Assert.Single(import.Svnr);
        Assert.Equal("65170839J003", svnr.Versicherungsnummer);
        Assert.Equal(DatenHerkunft.Server, svnr.DatenHerkunft);
    }
}

public class ImportDatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance for each test, so each test gets a fresh database, and Dispose
    /// removes it.
    /// </summary>
    private readonly TestDatabase _db = new TestDatabase();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// If work throws, Commit is never reached, and disposing the transaction discards its changes.
    /// </summary>
    private T InTransaction<T>(Func<NHibernate.ISession, T> work)
    {
        using var session = _db.Database.SessionFactory.OpenSession();
        using var transaction = session.BeginTransaction();
        var result = work(session);
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// All memberships share year 2024 and member number M-100; only the id, the provisional
    /// process id and the running number vary.
    /// </summary>
    private BerufsgenossenschaftMitgliedsdaten Member(int id, string vorgangsId, int? lfdNr) => new BerufsgenossenschaftMitgliedsdaten
    {
        Id = id, VorgangsIdVorlaeufig = vorgangsId, Jahr = 2024, Mitgliedsnummer = "M-100", LfdNr = lfdNr, Status = UVMessageStatus.Requested,
    };

    [Fact]
    public void UvMasterDataReply_UpdatesTheMembership_AndKeepsTheReplyAsBlob()
    {
        // The membership has the provisional id VG-1 and no running number. The reply carries
        // VG-1, 2024, M-100 and the running number "7", padded to "  7".
        InTransaction(s => s.Save(Member(1, "VG-1", null)));
        // The namespace is spelled out because the static import of ImportFiles brings in a
        // Message method that hides the type's name.
        var message = global::Eve.MeldeDaten.Message.Read(Message(Dssd01("VG-1", 2024, "M-100", "7")));

        // The import runs in a committed transaction, and ExecuteImport returns true.
        var imported = InTransaction(s => new UvStammdatenImport(s, message, "EUV0000042").ExecuteImport());

        Assert.True(imported);
        InTransaction(s =>
        {
            var member = s.Get<BerufsgenossenschaftMitgliedsdaten>(1);
            Assert.Equal(UVMessageStatus.StammdatenVorhanden, member.Status);
            // The provisional process id becomes the final VorgangsId, and the padded "  7" is
            // read as running number 7.
            Assert.Equal("VG-1", member.VorgangsId);
            Assert.Equal(7, member.LfdNr);
            var reply = Assert.Single(member.Ruckmeldungen);
            Assert.Equal("Buero", Assert.Single(reply.Gefahrentarifstellen).Name);
            var protocol = Assert.Single(s.Query<ProtokollUVMeldung>().ToList());
            // The reply itself is stored as a blob, and the protocol keeps a path to it.
            Assert.StartsWith("blob://database/UV/Stammdaten/NoPackage_", protocol.Blobpfad);
            // Raw SQL counts the rows in the BLOBSTORE table for container UV; exactly one row is
            // expected.
            var blobs = s.CreateSQLQuery("SELECT COUNT(*) FROM BLOBSTORE WHERE CONTAINER = 'UV'").UniqueResult();
            Assert.Equal(1, Convert.ToInt32(blobs));
            return 0;
        });
    }

    [Fact]
    public void UvMasterDataReply_WithoutProcessId_PrefersTheMembershipWithItsRunningNumber()
    {
        // Neither membership has a process id; only membership 2 has running number 7.
        InTransaction(s => { s.Save(Member(1, null, null)); s.Save(Member(2, null, 7)); return 0; });
        // The process id UNBEKANNT matches neither membership, so the running number 7 decides:
        // membership 2 receives the reply and membership 1 none.
        var message = global::Eve.MeldeDaten.Message.Read(Message(Dssd01("UNBEKANNT", 2024, "M-100", "7")));

        InTransaction(s => new UvStammdatenImport(s, message, "EUV0000042").ExecuteImport());

        InTransaction(s =>
        {
            Assert.Empty(s.Get<BerufsgenossenschaftMitgliedsdaten>(1).Ruckmeldungen);
            Assert.Single(s.Get<BerufsgenossenschaftMitgliedsdaten>(2).Ruckmeldungen);
            return 0;
        });
    }

    [Fact]
    public void UvMasterDataReplyV2_WithoutCompanyNumber_GoesToNoMemberWithoutOne()
    {
        // This membership matches VG-1 and running number 7 but has an empty UNr.
        InTransaction(s => { var member = Member(1, "VG-1", 7); member.UNr = ""; s.Save(member); return 0; });
        // A DSSD02 record with process id UNBEKANNT, member number M-999, running number 7 and a
        // blank 15-character field, followed by "N" and 32 blanks.
        var message = global::Eve.MeldeDaten.Message.Read(Message(Line("DSSD", "02", "UNBEKANNT".PadRight(20) + "2024" + "M-999".PadRight(20) + "  7"
            + "Lohnsumme".PadRight(20) + "".PadRight(15) + "N" + "".PadRight(32))));

        InTransaction(s => new UvStammdatenImport(s, message, "EUV0000042").ExecuteImport());

        // Although the running number matches, the membership with an empty UNr receives no reply.
        InTransaction(s => { Assert.Empty(s.Get<BerufsgenossenschaftMitgliedsdaten>(1).Ruckmeldungen); return 0; });
    }

    [Fact]
    public void DbbmReply_IsStoredForTheCompanyOfItsNotification_AndOneOfAnUnknownNotificationSkipped()
    {
        InTransaction(s =>
        {
            var mandant = new Mandant { Id = 8 };
            s.Save(mandant);
            var firma = new Firma { Id = 8, Mandant = mandant, Betriebsnummer = "11111111" };
            s.Save(firma);
            // The notification 4711 belongs to Firma 8; the DBBM records refer to notifications by
            // this id.
            s.Save(new FirmaMeldungGKV { Id = "4711", Firma = firma });
            return 0;
        });
        // A DSME04 record whose 20-character field holds the notification id, with the flags "NNJ"
        // and a DBBM block carrying a second number.
        string Dbbm(string dsid) => Line("DSME", "04", "65170839J003" + "10" + dsid.PadRight(20) + "NNJ" + "DBBM" + "65170839J004");
        // The record for 0815 finds no stored notification and is skipped; the record for 4711
        // leads to Firma 8.
        var reply = MessageInfo.Create(Message(Dbbm("0815"), Dbbm("4711")), "EDEUEV0000043", EveMeldeDatenVerfahrensKuerzel.DEUEV);

        using (var session = _db.Database.SessionFactory.OpenSession())
            Assert.True(global::Eve.MeldeDaten.SvMeldungImport.ImportDbbm(session, session.Get<Mandant>(8), new[] { reply }, (s, m) => true));

        // Only the reply for 4711 is stored, for Firma 8.
        InTransaction(s => { Assert.Equal(8, Assert.Single(s.Query<FirmaRueckmeldung>().ToList()).Firma.Id); return 0; });
    }

    [Fact]
    public void EelReply_IsKeptAsPending_ThenTakenOverIntoTheProtocol()
    {
        InTransaction(s => s.Save(new Mandant { Id = 3 }));
        // One DSME04 record carrying an error text.
        var file = MessageInfo.Create(Message(Dsme04("65170839J003", "DSME001 Fehler")), "EEEL0000042", EveMeldeDatenVerfahrensKuerzel.EEL);

        // No transmissions are passed in, and the handler stores the reply as an EvePending entry
        // rather than a protocol entry.
        var result = InTransaction(s => new global::Eve.Uebertragung.EvePendingResponseHandler(s, EveMeldeDatenVerfahrensKuerzel.EEL)
            .Process(file, s.Get<Mandant>(3), Array.Empty<EveDatenSendung>()));
        InTransaction(s => Assert.Single(s.Query<EvePending>().ToList()).Verfahren);
        // ImportEel turns the pending entries into protocol entries and returns their count: 1
        // here.
        var taken = InTransaction(s => new global::Eve.MeldeDaten.Import.ImportEel(s, s.Get<Mandant>(3)).Import());

        Assert.True(result.Erfolg);
        Assert.Equal(1, taken);
        InTransaction(s =>
        {
            Assert.Empty(s.Query<EvePending>().ToList());
            var protocol = Assert.Single(s.Query<EveMessageProtocol>().ToList());
            Assert.Equal("EEEL0000042", protocol.FileName);
            // The DSME04 error text makes the protocol entry an error.
            Assert.True(protocol.IsError);
            return 0;
        });
    }

    [Fact]
    public void AagReply_IsAssignedThroughTheCompanyMessage_OrTheEmployerNumber()
    {
        InTransaction(s =>
        {
            var mandant = new Mandant { Id = 4 };
            s.Save(mandant);
            // Firma 1 owns the company message M-1; Firma 2 is found only through its employer
            // number 22222222.
            var a = new Firma { Id = 1, Mandant = mandant, Betriebsnummer = "11111111" };
            s.Save(a);
            s.Save(new Firma { Id = 2, Mandant = mandant, Betriebsnummer = "22222222" });
            s.Save(new FirmaMeldungGKV { Id = "M-1", Firma = a });
            return 0;
        });
        // The first record carries employer number 99999999, which matches no Firma, but its
        // record id M-1 leads to Firma 1. The second record has no record id, and its employer
        // number 22222222 matches Firma 2.
        var file = MessageInfo.Create(Message(Dsra01("65170839J003", "P-1", "99999999", "Muster", "Max", "M-1"),
            Dsra01("65170839J003", "P-2", "22222222", "Muster", "Erika", "")), "EAAG0000042", EveMeldeDatenVerfahrensKuerzel.AAG);

        var result = InTransaction(s => new global::Eve.MeldeDaten.Import.ImportAag201601(s, s.Get<Mandant>(4))
            .Import(file, s.Query<Firma>().ToList()));
        // A separate file whose record has no record id and employer number 33333333, which
        // matches no Firma, so it ends with status Error.
        var unassigned = InTransaction(s => new global::Eve.MeldeDaten.Import.ImportAag201601(s, s.Get<Mandant>(4))
            .Import(MessageInfo.Create(Message(Dsra01("65170839J003", "P-3", "33333333", "Muster", "Max", "")), "EAAG0000043", EveMeldeDatenVerfahrensKuerzel.AAG), s.Query<Firma>().ToList()));

        Assert.Equal(global::Eve.MeldeDaten.Import.ImportStatus.Ok, result.Status);
        // MessageElements holds only the record that was assigned through its company message.
        Assert.Equal("M-1", Assert.Single(result.MessageElements).Id);
        Assert.Equal(global::Eve.MeldeDaten.Import.ImportStatus.Error, unassigned.Status);
        InTransaction(s =>
        {
            // The ids are sorted in memory after ToList, so the query order does not matter; the
            // unassigned record adds no row.
            Assert.Equal(new[] { 1, 2 }, s.Query<FirmaRueckmeldung>().Select(x => x.Firma.Id).ToList().OrderBy(x => x));
            return 0;
        });
    }

    [Fact]
    public void DeuevReply_WithErrors_MarksTheTransmissionItAnswers()
    {
        InTransaction(s =>
        {
            var mandant = new Mandant { Id = 5 };
            s.Save(mandant);
            // The sent data uses Sent(), so file number 42 goes from 12345678 to 66667777. The
            // reply's lead record carries 0000042 from 66667777.
            var meldeDaten = new EveMeldeDaten { Mandant = mandant, Daten = Sent(), DateiName = "EDEUEV0000042", EmpfaengerBN = "66667777", ErstellDatum = DateTime.Now };
            s.Save(meldeDaten);
            s.Save(new EveDatenSendung { MeldeDaten = meldeDaten, VersandStatus = EveVersandStatus.Versendet });
            return 0;
        });
        var reply = MessageInfo.Create(Message(Dsme04("65170839J003", "DSME001 Fehler")), "EDEUEV0000043", EveMeldeDatenVerfahrensKuerzel.DEUEV);
        // The same file number, but the sender is 99999999 and the error text is empty, so no
        // transmission is matched.
        var other = MessageInfo.Create(MessageFrom("99999999", Dsme04("65170839J003", "")), "EDEUEV0000044", EveMeldeDatenVerfahrensKuerzel.DEUEV);

        var results = InTransaction(s => new global::Eve.Uebertragung.MessageResponseHandler(s, Array.Empty<System.Security.Cryptography.X509Certificates.X509Certificate2>())
            .Process(s.Get<Mandant>(5), new[] { reply, other }).QueryProcessingResults.ToList());

        // Only the first reply yields a processing result, and it has exactly one transfer.
        Assert.Single(Assert.Single(results).Transfers);
        InTransaction(s =>
        {
            var sendung = s.Query<EveDatenSendung>().Single();
            // The error text in the DSME04 record changes the status from Versendet to
            // ResponseWithWarnings and becomes the protocol's response.
            Assert.Equal(EveVersandStatus.ResponseWithWarnings, sendung.VersandStatus);
            Assert.True(sendung.ProtocolEntry.IsError);
            Assert.Equal("DSME001 Fehler", sendung.ProtocolEntry.Response);
            return 0;
        });
    }

    [Fact]
    public void A1Reply_ApprovesTheApplication_AndAnswersItsTransmission()
    {
        InTransaction(s =>
        {
            var mandant = new Mandant { Id = 6 };
            s.Save(mandant);
            // Id 17 is the Datensatz_ID_Ursprungsmeldung that the approval in the reply refers to.
            s.Save(new MeldungA1 { Id = 17 });
            // The file number 000042 and the receiver 66667777 match the reply's Dateifolgenummer
            // and its sender.
            var meldeDaten = new EveMeldeDaten { Mandant = mandant, DateiName = "EA1S0000042", DateiNummer = "000042", EmpfaengerBN = "66667777",
                VerfahrensKuerzel = EveMeldeDatenVerfahrensKuerzel.BEA_A1_Obj1, ErstellDatum = DateTime.Now };
            s.Save(meldeDaten);
            s.Save(new EveDatenSendung { MeldeDaten = meldeDaten, VersandStatus = EveVersandStatus.InBearbeitung });
            return 0;
        });
        MessageFileName.TryParse("EA1S0000042.xml", out var name);
        // The reply holds an approval for application 17 with the PDF text, followed by an empty
        // Verarbeitungsergebnis.
        var reply = new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15T12:00:00", A1Bewilligung(17, "%PDF-A1") + "<Verarbeitungsergebnis/>"), EveMeldeDatenVerfahrensKuerzel.A1S);

        var result = InTransaction(s => new global::Eve.Uebertragung.A1ResponseHandler(s).ProcessA1Response(reply, s.Get<Mandant>(6)));

        Assert.True(result.Erfolg);
        InTransaction(s =>
        {
            var a1 = s.Get<MeldungA1>(17);
            // After approval the status is 1, and Data holds the decoded PDF bytes.
            Assert.Equal(1, a1.Status);
            Assert.Equal("%PDF-A1", Encoding.ASCII.GetString(a1.Data));
            // The transmission moves from InBearbeitung to Response.
            Assert.Equal(EveVersandStatus.Response, s.Query<EveDatenSendung>().Single().VersandStatus);
            return 0;
        });
    }

    [Fact]
    public void EauReply_FileError_IsWrittenToTheTransmissionItAnswers_AndARequestContainerIsRefused()
    {
        InTransaction(s =>
        {
            var mandant = new Mandant { Id = 7 };
            s.Save(mandant);
            // An EEAU transmission with file number 000042 and no receiver set.
            var meldeDaten = new EveMeldeDaten { Mandant = mandant, DateiName = "EEAU0000042", DateiNummer = "000042",
                VerfahrensKuerzel = EveMeldeDatenVerfahrensKuerzel.Eau, ErstellDatum = new DateTime(2024, 3, 1) };
            s.Save(meldeDaten);
            s.Save(new EveDatenSendung { MeldeDaten = meldeDaten, VersandStatus = EveVersandStatus.InBearbeitung });
            return 0;
        });
        MessageFileName.TryParse("EEAR0000050.xml", out var name);
        // Builds the same content under the given root element; the Dateifehler element refers to
        // the original file 000042.
        string Eau(string root) => $"<{root} version=\"2025.1\"><Absendernummer>11111111</Absendernummer><Empfaengernummer>12345678</Empfaengernummer>" +
                                   "<Datum_Erstellung>2024-03-15</Datum_Erstellung><Dateifehler><Dateifolgenummer_Original>000042</Dateifolgenummer_Original>" +
                                   $"<Fehlernummer>E01</Fehlernummer><Fehlertext>Datei leer</Fehlertext></Dateifehler></{root}>";

        // The payload with the SVTOAG_V root is accepted, and its file error marks the
        // transmission Fehlgeschlagen.
        var result = InTransaction(s => new global::Eve.Uebertragung.EauResponseHandler(s)
            .ProcessEau(new XmlPayloadInfo(name, Encoding.UTF8.GetBytes(Eau("SVTOAG_V")), EveMeldeDatenVerfahrensKuerzel.EAR), s.Get<Mandant>(7)));
        // The same content under AGTOS_V is refused with Erfolg false. The checks below find the
        // transmission as the first call left it.
        var request = InTransaction(s => new global::Eve.Uebertragung.EauResponseHandler(s)
            .ProcessEau(new XmlPayloadInfo(name, Encoding.UTF8.GetBytes(Eau("AGTOS_V")), EveMeldeDatenVerfahrensKuerzel.EAR), s.Get<Mandant>(7)));

        Assert.True(result.Erfolg);
        Assert.False(request.Erfolg);
        InTransaction(s =>
        {
            var sendung = s.Query<EveDatenSendung>().Single();
            Assert.Equal(EveVersandStatus.Fehlgeschlagen, sendung.VersandStatus);
            // The response text joins the error number and the error text: "Dateifehler E01: Datei
            // leer".
            Assert.Equal("Dateifehler E01: Datei leer", sendung.ProtocolEntry.Response);
            return 0;
        });
    }

    [Fact]
    public void RvBeaRequest_ForParentalData_BecomesACompanyRequest_AndAnUnknownKindAnError()
    {
        InTransaction(s =>
        {
            var mandant = new Mandant { Id = 8 };
            s.Save(mandant);
            // The employer number 11111111 is the Bbnrvu that the requests carry.
            s.Save(new Firma { Id = 3, Mandant = mandant, Betriebsnummer = "11111111" });
            return 0;
        });
        MessageFileName.TryParse("EBEA_rvBEA0000042.xml", out var name);
        // Builds one request block with the employer number and the given reason code.
        string Anforderung(string grund) => $"<Anforderung><Steuerungsdaten><Bbnrvu>11111111</Bbnrvu><Anfgr>{grund}</Anfgr></Steuerungsdaten></Anforderung>";
        // Two requests: GML57 and the unknown code XYZ.
        var reply = new XmlPayloadInfo(name, RvBea("Rvbea", "2024-03-15", Anforderung("GML57") + Anforderung("XYZ")), EveMeldeDatenVerfahrensKuerzel.BEA_rvBEA);

        var result = InTransaction(s => new global::Eve.Uebertragung.ARVResponseHandler(s).ProcessARV(reply, s.Get<Mandant>(8)));

        // The unknown reason produces exactly one error message, naming the code in parentheses.
        Assert.Contains("(XYZ)", Assert.Single(result.Fehlermeldungen));
        InTransaction(s =>
        {
            // Only the GML57 request is stored, as an ElterngeldAnfrage; its Data contains both
            // the request block and the sender from the header.
            var request = Assert.Single(s.Query<FirmaRueckmeldung>().ToList());
            Assert.Equal(FirmaRueckmeldungTyp.ElterngeldAnfrage, request.Type);
            Assert.Contains("<Anfgr>GML57</Anfgr>", request.Data);
            Assert.Contains("<Absendernummer>66667777</Absendernummer>", request.Data);
            return 0;
        });
    }
}
