/*
 * Tests EveMain lookups and control flow. It finds a Mandant's persons by pension number, personal
 * number and name, and chooses a transfer method from a message file's receiver, gd value and
 * procedure. It also clears the abort flag, checks how DbAction shares sessions and rolls back
 * uncommitted work, and runs the /details command of Program.Main against a stored transmission.
 * DmeFile builds the three-record message files used here, with receiver, gd and procedure as the
 * varying parts.
 */
using System;
using System.Linq;
using System.Text;
using Backend.Tests.Database;
using Deuev.Pocos;
using Eve;
using Eve.DB;
using Eve.MeldeDaten;
using Quanedex.Entities;
using Backend;
using Xunit;

namespace Backend.Tests.Eve;

public class EveMainTests
{
    private static string Line(string ke, string vernr, string receiver, string rest) =>
        ke + "DEUEV" + "12345678".PadRight(15) + receiver.PadRight(15) + vernr + "20240315120000000000" + "00" + rest;

    /// <summary>
    /// The file holds VOSZ, a version-04 DSME and NCSZ. gd is written as two digits, so 5 would
    /// become 05. The file name is E plus the enum name plus 0000042, for example EDME0000042.
    /// </summary>
    private static MessageInfo DmeFile(string receiver, int gd, EveMeldeDatenVerfahrensKuerzel kuerzel = EveMeldeDatenVerfahrensKuerzel.DME) =>
        MessageInfo.Create(Encoding.ASCII.GetBytes(string.Join("\r\n",
            Line("VOSZ", "01", receiver, "0000042" + "Muster GmbH".PadRight(30)),
            Line("DSME", "04", receiver, "12150380M001" + gd.ToString("00") + "".PadRight(20) + "NNN"),
            Line("NCSZ", "01", receiver, "0000042" + "000000003"))), "E" + kuerzel + "0000042", kuerzel);

    [Fact]
    public void FindPersons_NarrowsByPensionNumber_PersonalNumber_AndName()
    {
        using var db = new TestDatabase();
        using var session = db.Database.SessionFactory.OpenSession();
        var mandant = new Mandant { Id = 1, Name = "M" };
        var firma = new Firma { Id = 1, Mandant = mandant, Betriebsnummer = "11111111" };
        // A second Mandant's Firma shares the Betriebsnummer, and its Person 4 shares Person 1's
        // pension number. This proves the search stays within the given Mandant.
        var other = new Firma { Id = 2, Mandant = new Mandant { Id = 2 }, Betriebsnummer = "11111111" };
        session.Save(mandant); session.Save(other.Mandant); session.Save(firma); session.Save(other);
        session.Save(new Person { Id = 1, Firma = firma, RVN = "12150380M001", Personalnummer = "1", Nachname = "Muster", Vorname = "Max" });
        session.Save(new Person { Id = 2, Firma = firma, RVN = "12150380M002", Personalnummer = "2", Nachname = "Muster", Vorname = "Eva" });
        session.Save(new Person { Id = 3, Firma = firma, RVN = null, Personalnummer = "2", Nachname = "Meier", Vorname = "Eva" });
        session.Save(new Person { Id = 4, Firma = other, RVN = "12150380M001", Personalnummer = "1", Nachname = "Muster", Vorname = "Max" });
        session.Flush();

        // Betriebsnummer and pension number match both Person 1 and Person 4, but only Person 1
        // belongs to this Mandant.
        Assert.Equal(1, EveMain.FindPersons(session, mandant, "11111111", "12150380M001", null, null).Single().Id);
        // An unknown pension number is ignored; the personal number decides among the rest.
        Assert.Equal(new[] { 2, 3 }, EveMain.FindPersons(session, mandant, null, "99999999X999", "2", null).Select(x => x.Id).OrderBy(x => x));
        // Personal number 2 leaves Persons 2 and 3, and MEIER matches Meier regardless of case, so
        // only Person 3 remains.
        Assert.Equal(3, EveMain.FindPersons(session, mandant, null, null, "2", new DBNA { FMNA = "MEIER" }).Single().Id);
        // Both name parts are used: Muster rules out Meier, and eva matches only Person 2.
        Assert.Equal(2, EveMain.FindPersons(session, mandant, null, null, null, new DBNA { FMNA = "Muster", VONA = "eva" }).Single().Id);
        // No match gives an empty result rather than an exception.
        Assert.Empty(EveMain.FindPersons(session, mandant, null, null, "7", null));
    }

    [Fact]
    public void TransferMethod_IsDecidedForAMessageFile()
    {
        using var db = new TestDatabase();
        // DME with gd 20 maps to ExtraSofortMeldung. For KRANK with gd 10, receiver 66667777 maps
        // to ExtraRvBea and 98765432 to ExtraGkv. An unknown procedure gives None.
        Assert.Equal(UebertragungsVerfahren.ExtraSofortMeldung, EveMain.GetUebertragungsVerfahren(DmeFile("98765432", 20), null));
        Assert.Equal(UebertragungsVerfahren.ExtraRvBea, EveMain.GetUebertragungsVerfahren(DmeFile("66667777", 10, EveMeldeDatenVerfahrensKuerzel.KRANK), null));
        Assert.Equal(UebertragungsVerfahren.ExtraGkv, EveMain.GetUebertragungsVerfahren(DmeFile("98765432", 10, EveMeldeDatenVerfahrensKuerzel.KRANK), null));
        Assert.Equal(UebertragungsVerfahren.None, EveMain.GetUebertragungsVerfahren(DmeFile("98765432", 10, EveMeldeDatenVerfahrensKuerzel.Unbekannt), null));
    }

    [Fact]
    public void Abort_OfTheCurrentThread_IsClearedWhenTheNextOperationEnds()
    {
        using var db = new TestDatabase();
        var eve = EveMain.Instance;
        // After Abort, the next operation (here GetMessageInfo(-1)) throws EveException, and the
        // flag is cleared afterwards, so an abort does not carry over to later operations.
        eve.Abort();
        Assert.True(eve.IsAborted);
        Assert.Throws<EveException>(() => eve.GetMessageInfo(-1));
        Assert.False(eve.IsAborted);
    }

    [Fact]
    public void UnitOfWork_ReusesTheBoundSession_AndRollsBackWhatIsNotCommitted()
    {
        using var db = new TestDatabase();
        // DbAction(true) opens a session with a transaction. A nested DbAction reuses that bound
        // session and gets no transaction, so only the outer commit makes the inner save
        // permanent.
        using (var outer = new DbAction(true))
        {
            using (var inner = new DbAction(true))
            {
                Assert.Same(outer.Session, inner.Session);
                Assert.Null(inner.Transaction);
                inner.Session.Save(new Mandant { Id = 1 });
            }
            outer.Transaction.Commit();
        }

        // This action is disposed without Commit, so Mandant 2 is rolled back and the check below
        // sees only Mandant 1.
        using (var action = new DbAction(true))
        {
            action.Session.Save(new Mandant { Id = 2 });
        }

        using (var check = new DbAction(false))
        {
            // DbAction(false) opens no transaction, which is enough for a read.
            Assert.Null(check.Transaction);
            Assert.Equal(new[] { 1 }, check.Session.Query<Mandant>().Select(x => x.Id).ToList());
        }

        // An action on another session binds it only for its own lifetime.
        using (var outer = new DbAction(false))
        using (var other = db.Database.SessionFactory.OpenSession())
        {
            // An action created on an explicit session binds it only while it lives. After
            // disposal, a new DbAction again gets the outer action's session, not the other one.
            using (new DbAction(other, false))
            {
            }
            using (var inner = new DbAction(false))
            {
                Assert.Same(outer.Session, inner.Session);
            }
        }
    }

    [Fact]
    public void Details_OfATransmission_ArePrintedByTheStart()
    {
        using var db = new TestDatabase();
        int id;
        using (var session = db.Database.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            var mandant = new Mandant { Id = 1, Name = "Test" };
            session.Save(mandant);
            session.Save(new Annahmestelle { Betriebsnummer = "98765432", Name1 = "AOK Test" });
            id = session.WriteDatenSendung(UebertragungsVerfahren.Kks, EveVersandStatus.Prepared, DmeFile("98765432", 10), mandant, Guid.NewGuid(), 0).EveDatenSendungId;
            tx.Commit();
        }

        // Console output is redirected so that what Main prints can be checked. It is restored in
        // finally so later tests write to the real console.
        var output = new System.IO.StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // The /details:<id> command is expected to return exit code 0.
            Assert.Equal(0, Program.Main(new[] { "/details:" + id }));
        }
        finally
        {
            Console.SetOut(console);
        }

        // The expected output names the receiver number with the Annahmestelle's name, a
        // Datensätze count of 1, and the record keys in file order.
        Assert.Contains("Empfänger: 98765432 AOK Test", output.ToString());
        Assert.Contains("Datensätze: 1", output.ToString());
        Assert.Contains("Records: VOSZ DSME NCSZ", output.ToString());
        // Unlike GetDatenSendungById, which returns null, EveGetSvDetails throws EveException for
        // an id with no transmission.
        Assert.Throws<EveException>(() => EveMain.Instance.EveGetSvDetails(id + 1000));
    }
}
