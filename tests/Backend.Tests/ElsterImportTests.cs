/*
 * Checks how ELSTER returns enter and leave the program: written directly as a transmission, taken
 * over from EveImport rows, and sent through Program.Main. A rule error gives DatenError on
 * writing and a failed send. The last test runs the start as separate processes and checks that
 * protocols for returns sent in earlier runs are fetched once per sender's Mandant and not again.
 * Each test has its own TestDatabase and reads results back through fresh short sessions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Backend.Tests.Database;
using Eve;
using Eve.DB;
using NHibernate.Linq;
using Quanedex.Common;
using Quanedex.Entities;
using Quanedex.Entities.Settings;
using Xunit;

namespace Backend.Tests;

public class ElsterImportTests
{
    /// <summary>
    /// Writes the XML as one transmission for a new Mandant, commits, and reads it back in a second
    /// session; its collections are loaded before that session closes, since the caller inspects
    /// them afterwards.
    /// </summary>
    private static EveDatenSendung WriteAndReadBack(string xml)
    {
        using var db = new TestDatabase();
        int id;
        using (var session = db.Database.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            var mandant = new Mandant { Id = 1, Name = "Test" };
            session.Save(mandant);
            // Only the new transmission's id is kept, so the read-back comes from the database in
            // a new session rather than from this one's objects.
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
        // Matches the digits of the file name LA000017.xml passed when writing.
        Assert.Equal("000017", sendung.MeldeDaten.DateiNummer);
        Assert.False(sendung.MeldeDaten.TestMerker);
    }

    [Fact]
    public void ElsterReturnWithRuleErrorIsKeptWithItsError()
    {
        // A one-digit Steuernummer breaks a rule; the return is still stored, with status
        // DatenError and exactly one error naming the field.
        var sendung = WriteAndReadBack(ElsterValidationTests.LStA(steuernummer: "1", testmerker: "700000004"));

        Assert.Equal(EveVersandStatus.DatenError, sendung.VersandStatus);
        Assert.True(sendung.MeldeDaten.TestMerker);
        Assert.Contains("Steuernummer", sendung.DatenFehler.Single().FehlerText);
    }

    [Fact]
    public void ElsterRowsFromEveImportAreTakenOverAndSent()
    {
        // HOME points at a fresh, not yet created temp path for this test and is restored in
        // finally, so files the program places under HOME stay out of the real one.
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", System.IO.Path.GetTempPath() + Guid.NewGuid().ToString("N"));
        try
        {
            using var db = new TestDatabase();
            using (var session = db.Database.SessionFactory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                var absender = ElsterCertificateTests.Absender();
                session.Save(absender);
                var mandant = new Mandant { Id = 1, Name = "Muster", Absender = absender };
                session.Save(mandant);
                session.Save(new EveSettings { Elster = new ElsterSettings { Mode = ElsterAuthenticationMode.EveSystem } });
                // One valid return and one with the invalid Steuernummer, both waiting as Created
                // imports.
                foreach (var (name, xml) in new[] { ("LA000017.xml", ElsterValidationTests.LStA()), ("LA000018.xml", ElsterValidationTests.LStA(steuernummer: "1")) })
                    session.Save(new EveImport { Mandant = mandant, Status = EveImportStatus.Created, Method = EveMeldeDatenVerfahrensKuerzel.ElsterSv, Data = Encoding.UTF8.GetBytes(xml), FileName = name, Created = DateTime.Now });
                tx.Commit();
            }

            Assert.Equal(2, EveMain.Instance.LoadMeldeDaten());

            // Looks a transmission up by its file name, each time in a new session.
            int Id(string name) => Load(db, s => s.Query<EveDatenSendung>().Single(x => x.MeldeDaten.DateiName == name).EveDatenSendungId);
            // The valid return is sent with exit code 0; the invalid one makes the start exit with
            // 1 and ends Fehlgeschlagen.
            Assert.Equal(0, Program.Main(new[] { "/send:" + Id("LA000017.xml") }));
            Assert.Equal(1, Program.Main(new[] { "/send:" + Id("LA000018.xml") }));

            Load(db, s =>
            {
                // Every import is Done after take-over, whatever became of its send.
                Assert.All(s.Query<EveImport>().ToList(), x => Assert.Equal(EveImportStatus.Done, x.Status));
                var sent = DbOperation.GetDatenSendungById(s, Id("LA000017.xml"));
                Assert.Equal(EveVersandStatus.Versendet, sent.VersandStatus);
                Assert.Equal(EveVersandStatus.Fehlgeschlagen, DbOperation.GetDatenSendungById(s, Id("LA000018.xml")).VersandStatus);
                return 0;
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    /// <summary>
    /// Each program run is a child process: two senders' rows are sent, a later /fetchall receives
    /// both protocols and the next one none.
    /// </summary>
    [Fact]
    public void ProtocolsSentInEarlierRunsAreFetchedOncePerSenderInALaterRun()
    {
        var root = Path.Combine(Path.GetTempPath(), "eric-" + Guid.NewGuid().ToString("N"));
        string Run(string command)
        {
            // Each run is a child process with HOME and the ERIC folder under root, shared by all
            // runs; a non-zero exit fails the test and shows that run's output.
            var (output, exitCode) = MigrationStandIns.RunStart(new[] { "HOME=" + Path.Combine(root, "home"), "QUANEDEX_ERIC_FOLDER=" + Path.Combine(root, "eric") }, command);
            Assert.True(exitCode == 0, output);
            return output;
        }

        try
        {
            using var db = new TestDatabase();
            using (var session = db.Database.SessionFactory.OpenSession())
            using (var tx = session.BeginTransaction())
            {
                session.Save(new EveSettings { Elster = new ElsterSettings { Mode = ElsterAuthenticationMode.EveSystem } });
                foreach (var id in new[] { 1, 2 })
                {
                    // Two senders, each with its own Mandant and one valid return to import, so
                    // each should get its own protocol.
                    var absender = ElsterCertificateTests.Absender();
                    (absender.Id, absender.Ansprechpartner) = (id, "Sender " + id);
                    session.Save(absender);
                    var mandant = new Mandant { Id = id, Name = "Muster " + id, Absender = absender };
                    session.Save(mandant);
                    session.Save(new EveImport { Mandant = mandant, Status = EveImportStatus.Created, Method = EveMeldeDatenVerfahrensKuerzel.ElsterSv, Data = Encoding.UTF8.GetBytes(ElsterValidationTests.LStA()), FileName = $"LA00001{id}.xml", Created = DateTime.Now });
                }
                tx.Commit();
            }
            (DConfiguration.SysCurrentCompanyId, DConfiguration.SysGetElsterRueckmeldungen) = (1, true);
            DConfiguration.SetValue("/Oluemp/ProcedureFilters/Elster", "Include", "LStBElsterProtokoll");

            // Takes over both imports, then sends each resulting transmission in a run of its own.
            Run("/takeover");
            foreach (var id in Load(db, s => s.Query<EveDatenSendung>().Select(x => x.EveDatenSendungId).ToList()))
                Run("/send:" + id);

            // One fetch receives both protocols, one per Mandant, though they were sent by earlier
            // processes; a second fetch finds none left.
            var output = Run("/fetchall:Elster");
            Assert.Contains("2 reply(ies) received", output);
            Assert.Contains("ELSTER-Protokoll für den Mandanten Muster 1 abgeholt", output);
            Assert.Contains("ELSTER-Protokoll für den Mandanten Muster 2 abgeholt", output);
            Assert.Contains("0 reply(ies) received", Run("/fetchall:Elster"));
        }
        finally
        {
            // Removes the HOME and ERIC folders of all runs; by then the test database has already
            // been disposed at the end of the try block.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Runs one query in its own session, closed as soon as the result is returned.
    /// </summary>
    private static T Load<T>(TestDatabase db, Func<NHibernate.ISession, T> query)
    {
        using var session = db.Database.SessionFactory.OpenSession();
        return query(session);
    }
}
