using System;
using System.Linq;
using System.Text;
using Eve.MeldeDaten;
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
