using System;
using System.Linq;
using System.Text;
using Backend.Tests.Database;
using Eve.DB;
using Quanedex.Entities;
using Xunit;

namespace Backend.Tests;

public class ElsterImportTests
{
    private static EveDatenSendung WriteAndReadBack(string xml)
    {
        using var db = new TestDatabase();
        int id;
        using (var session = db.Database.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            var mandant = new Mandant { Id = 1, Name = "Test" };
            session.Save(mandant);
            id = DbOperation.WriteElsterDatenSendung(session, Encoding.UTF8.GetBytes(xml), "LA000017.xml", new DateTime(2023, 2, 10),
                EveMeldeDatenVerfahrensKuerzel.ElsterSv, mandant, Guid.NewGuid()).EveDatenSendungId;
            tx.Commit();
        }

        using (var session = db.Database.SessionFactory.OpenSession())
        {
            var sendung = DbOperation.GetDatenSendungById(session, id);
            NHibernate.NHibernateUtil.Initialize(sendung.DatenFehler);
            NHibernate.NHibernateUtil.Initialize(sendung.MeldeDaten);
            return sendung;
        }
    }

    [Fact]
    public void ElsterReturnIsWrittenAsElsterTransmission()
    {
        var sendung = WriteAndReadBack(ElsterValidationTests.LStA());

        Assert.Equal(EveUebertragungsVerfahren.EveUvProtokollElster, sendung.Verfahren);
        Assert.Equal(EveVersandStatus.Neu, sendung.VersandStatus);
        Assert.Empty(sendung.DatenFehler);
        Assert.Equal(1, sendung.MeldeDaten.Anzahl);
        Assert.Equal("Muster GmbH", sendung.MeldeDaten.AbsenderName);
        Assert.Equal("Lohn", sendung.MeldeDaten.ProduktName);
        Assert.Equal("000017", sendung.MeldeDaten.DateiNummer);
        Assert.False(sendung.MeldeDaten.TestMerker);
    }

    [Fact]
    public void ElsterReturnWithRuleErrorIsKeptWithItsError()
    {
        var sendung = WriteAndReadBack(ElsterValidationTests.LStA(steuernummer: "1", testmerker: "700000004"));

        Assert.Equal(EveVersandStatus.DatenError, sendung.VersandStatus);
        Assert.True(sendung.MeldeDaten.TestMerker);
        Assert.Contains("Steuernummer", sendung.DatenFehler.Single().FehlerText);
    }
}
