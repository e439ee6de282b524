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
    public void J20_XmlReply_HeaderIsReadFromThePayload()
    {
        MessageFileName.TryParse("EA1S0000042.xml", out var name);

        var info = new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15T12:00:00"), EveMeldeDatenVerfahrensKuerzel.A1S);

        Assert.Equal("66667777", info.AbsenderBetriebsnummer);
        Assert.Equal("12345678", info.EmpfaengerBetriebsnummer);
        Assert.Equal("DRV", info.AbsenderName);
        Assert.Equal(new DateTime(2024, 3, 15, 12, 0, 0), info.Erstellungsdatum);
        Assert.True(info.MatchesResponse(new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15T12:00:00"), EveMeldeDatenVerfahrensKuerzel.A1S)));
        Assert.False(info.MatchesResponse(new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15T12:00:01"), EveMeldeDatenVerfahrensKuerzel.A1S)));
    }

    [Fact]
    public void XmlReply_OfEau_WithoutCreationDate_GetsTheYear2000()
    {
        MessageFileName.TryParse("EEAR0000007.xml", out var name);
        var data = Encoding.UTF8.GetBytes("<AGTOS_V><Absendernummer>11111111</Absendernummer><Empfaengernummer>12345678</Empfaengernummer></AGTOS_V>");

        var info = new XmlPayloadInfo(name, data, EveMeldeDatenVerfahrensKuerzel.EAR);

        Assert.Equal("11111111", info.AbsenderBetriebsnummer);
        Assert.Equal(new DateTime(2000, 1, 1), info.Erstellungsdatum);
    }

    [Fact]
    public void XmlReply_ThatCannotBeRead_IsRefused()
    {
        MessageFileName.TryParse("EA1S0000042.xml", out var name);

        Assert.Throws<InvalidOperationException>(() => new XmlPayloadInfo(name, Message(Dsvv("65170839J003")), EveMeldeDatenVerfahrensKuerzel.A1S));
        Assert.Throws<InvalidOperationException>(() => new XmlPayloadInfo(name, RvBea("A1S", "2024-03-15"), EveMeldeDatenVerfahrensKuerzel.DME));
    }

    [Fact]
    public void SvNumberReply_TakesOverOnlyNumbersWithACorrectCheckDigit()
    {
        var file = MessageInfo.Create(Message(Dsvv("65170839J003"), Dsvv("65170839J004")), "EDEUEV0000042", EveMeldeDatenVerfahrensKuerzel.DEUEV);

        var import = new SvnrImport(new Mandant(), file, DatenHerkunft.Server, "EDEUEV0000042", file.Verfahren, Array.Empty<System.Security.Cryptography.X509Certificates.X509Certificate2>());

        Assert.Equal(2, import.AnzahlDatensaetze);
        Assert.Equal(1, import.AnzahlEingelesen);
        var svnr = Assert.Single(import.Svnr);
        Assert.Equal("65170839J003", svnr.Versicherungsnummer);
        Assert.Equal(DatenHerkunft.Server, svnr.DatenHerkunft);
    }
}

public class ImportDatabaseTests : IDisposable
{
    private readonly TestDatabase _db = new TestDatabase();

    public void Dispose() => _db.Dispose();

    private T InTransaction<T>(Func<NHibernate.ISession, T> work)
    {
        using var session = _db.Database.SessionFactory.OpenSession();
        using var transaction = session.BeginTransaction();
        var result = work(session);
        transaction.Commit();
        return result;
    }

    private BerufsgenossenschaftMitgliedsdaten Member(int id, string vorgangsId, int? lfdNr) => new BerufsgenossenschaftMitgliedsdaten
    {
        Id = id, VorgangsIdVorlaeufig = vorgangsId, Jahr = 2024, Mitgliedsnummer = "M-100", LfdNr = lfdNr, Status = UVMessageStatus.Requested,
    };

    [Fact]
    public void J19_UvMasterDataReply_UpdatesTheMembership_AndKeepsTheReplyAsBlob()
    {
        InTransaction(s => s.Save(Member(1, "VG-1", null)));
        var message = global::Eve.MeldeDaten.Message.Read(Message(Dssd01("VG-1", 2024, "M-100", "7")));

        var imported = InTransaction(s => new UvStammdatenImport(s, message, "EUV0000042").ExecuteImport());

        Assert.True(imported);
        InTransaction(s =>
        {
            var member = s.Get<BerufsgenossenschaftMitgliedsdaten>(1);
            Assert.Equal(UVMessageStatus.StammdatenVorhanden, member.Status);
            Assert.Equal("VG-1", member.VorgangsId);
            Assert.Equal(7, member.LfdNr);
            var reply = Assert.Single(member.Ruckmeldungen);
            Assert.Equal("Buero", Assert.Single(reply.Gefahrentarifstellen).Name);
            var protocol = Assert.Single(s.Query<ProtokollUVMeldung>().ToList());
            Assert.StartsWith("blob://database/UV/Stammdaten/NoPackage_", protocol.Blobpfad);
            var blobs = s.CreateSQLQuery("SELECT COUNT(*) FROM BLOBSTORE WHERE CONTAINER = 'UV'").UniqueResult();
            Assert.Equal(1, Convert.ToInt32(blobs));
            return 0;
        });
    }

    [Fact]
    public void UvMasterDataReply_WithoutProcessId_PrefersTheMembershipWithItsRunningNumber()
    {
        InTransaction(s => { s.Save(Member(1, null, null)); s.Save(Member(2, null, 7)); return 0; });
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
    public void UnsupportedReply_IsKeptAsPending_ForTheMandant()
    {
        InTransaction(s => s.Save(new Mandant { Id = 3 }));
        var file = MessageInfo.Create(Message(Dsvv("65170839J003")), "EEEL0000042", EveMeldeDatenVerfahrensKuerzel.EEL);

        var result = InTransaction(s => new global::Eve.Uebertragung.EvePendingResponseHandler(s, EveMeldeDatenVerfahrensKuerzel.EEL)
            .Process(file, s.Get<Mandant>(3), Array.Empty<EveDatenSendung>()));

        Assert.True(result.Erfolg);
        InTransaction(s =>
        {
            var pending = Assert.Single(s.Query<EvePending>().ToList());
            Assert.Equal("EEL", pending.Verfahren);
            Assert.Equal(file.Data, pending.Daten);
            return 0;
        });
    }
}
