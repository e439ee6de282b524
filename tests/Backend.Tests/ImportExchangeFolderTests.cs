/*
 * Runs the backend executable as a separate process against a temporary home folder, then checks
 * what its import left in the exchange folder, in the Importfehler subfolder and in the test
 * database. The constructor creates the folder and, in one committed transaction, seeds a Mandant,
 * a Firma, a Person, a membership record and an EveImport holding the sent message. Each test
 * writes reply files into the folder before calling Start. Start passes only HOME to the child
 * process and fails the test, showing the child's combined output, when the exit code is not zero.
 * Dispose deletes the temporary root before disposing the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Backend.Tests.Database;
using NHibernate.Linq;
using Backend;
using Quanedex.Common;
using Quanedex.Entities;
using Xunit;
using static Backend.Tests.ImportFiles;

namespace Backend.Tests;

/// <summary>
/// The import jobs as the start runs them (/import-replies, /takeover), in a child process whose home
/// folder (with the exchange folder) is temporary; it shares the test database's settings folders.
/// </summary>
public class ImportExchangeFolderTests : IDisposable
{
    private readonly TestDatabase _db = new TestDatabase();
    /// <summary>
    /// The GUID in "N" format gives 32 hex digits without dashes, so every instance gets its own
    /// folder and runs never share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "import-test-" + Guid.NewGuid().ToString("N"));
    private readonly string _folder;

    public ImportExchangeFolderTests()
    {
        // This folder sits below the home folder that Start hands to the child as HOME; the tests
        // expect the child to read from it and empty it.
        _folder = Path.Combine(_root, "home", "QUANEDEX Office", "Datenaustausch");
        Directory.CreateDirectory(_folder);
        // Uses 1, the same id as the Mandant and the Firma saved below.
        DConfiguration.SysCurrentCompanyId = 1;

        using var session = _db.Database.SessionFactory.OpenSession();
        using var transaction = session.BeginTransaction();
        var mandant = new Mandant { Id = 1 };
        session.Save(mandant);
        var firma = new Firma { Id = 1, Mandant = mandant, Betriebsnummer = "12345678" };
        session.Save(firma);
        session.Save(new Person { Id = 1, Firma = firma, RVN = "65170839J003", Personalnummer = "P-1", Nachname = "Muster", Vorname = "Max" });
        // The provisional process id VG-1, year 2024 and member number M-100 are the same three
        // values the EUV reply carries, so the import can match this record and move it to
        // StammdatenVorhanden.
        session.Save(new BerufsgenossenschaftMitgliedsdaten { Id = 1, VorgangsIdVorlaeufig = "VG-1", Jahr = 2024, Mitgliedsnummer = "M-100", Status = UVMessageStatus.Requested });
        // A Created import holding the employer's sent file; /takeover is expected to mark it Done
        // and to produce one prepared EveDatenSendung.
        session.Save(new EveImport { Mandant = mandant, Status = EveImportStatus.Created, Method = EveMeldeDatenVerfahrensKuerzel.DEUEV,
            Data = Sent(), FileName = "EDEUEV0000042", Created = DateTime.Now });
        transaction.Commit();
    }

    public void Dispose()
    {
        // Deleting recursively also removes Importfehler and any file the child left behind.
        Directory.Delete(_root, true);
        _db.Dispose();
    }

    private string Start(string command)
    {
        // RunStart splits each entry at '=' and returns standard output followed by error output.
        var (output, exitCode) = MigrationStandIns.RunStart(new[] { "HOME=" + Path.Combine(_root, "home") }, command);
        Assert.True(exitCode == 0, output);
        return output;
    }

    [Fact]
    public void ReplyFilesAreImported_FailedOnesKept_AndPreparedMessagesTakenOver()
    {
        File.WriteAllBytes(Path.Combine(_folder, "ERVR0000001.txt"), Message(Dsra01("65170839J003", "P-1", "12345678", "Muster", "Max")));
        File.WriteAllBytes(Path.Combine(_folder, "EUV0000002.txt"), Message(Dssd01("VG-1", 2024, "M-100", "7")));
        File.WriteAllBytes(Path.Combine(_folder, "EDEUEV0000003.txt"), Message(Dsvv("65170839J003")));
        // The name looks like a DEUEV reply but the content has no records, so the import fails
        // and the file is moved, with a prefix, into Importfehler.
        File.WriteAllBytes(Path.Combine(_folder, "EDEUEV0000004.txt"), Encoding.ASCII.GetBytes("kein DEUEV-Inhalt"));
        // The name does not follow the reply pattern, so the file stays where it is.
        File.WriteAllText(Path.Combine(_folder, "readme.txt"), "bleibt liegen");

        var output = Start("/takeover");

        // The expected line lists the three names sorted, not in the order they were written.
        Assert.True(output.Contains("Imported: EDEUEV0000003.txt ERVR0000001.txt EUV0000002.txt\n"), output);
        Assert.Contains("Taken over from EVEIMPORT: 1", output);
        Assert.Equal(new[] { "readme.txt" }, Directory.GetFiles(_folder).Select(Path.GetFileName));
        // Something is put in front of "-EDEUEV0000004.txt" when the failed file is moved.
        Assert.EndsWith("-EDEUEV0000004.txt", Assert.Single(Directory.GetFiles(Path.Combine(_folder, "Importfehler"))));
        using var session = _db.Database.SessionFactory.OpenSession();
        var reply = Assert.Single(session.Query<FirmaRueckmeldung>().ToList());
        Assert.Equal(FirmaRueckmeldungTyp.DSRA01, reply.Type);
        Assert.Equal(1, reply.Firma.Id);
        Assert.Equal(UVMessageStatus.StammdatenVorhanden, session.Get<BerufsgenossenschaftMitgliedsdaten>(1).Status);
        Assert.Contains(session.Query<EveSvnr>().ToList(), x => x.Versicherungsnummer == "65170839J003" && x.DatenHerkunft == DatenHerkunft.EigeneArbeitnehmer);
        Assert.Equal(EveImportStatus.Done, session.Query<EveImport>().Single().Status);
        Assert.Equal(EveVersandStatus.Prepared, session.Query<EveDatenSendung>().Single().VersandStatus);
        Assert.NotEqual(Guid.Empty, session.Query<EveDatenSendung>().Single().OperationId);
    }

    [Fact]
    public void DsraReply_WithoutItsPerson_FailsAndIsKept()
    {
        // The receiver 87654321, the number 12345678A120 and the Personalnummer P-9 match neither
        // the seeded Firma nor the seeded Person, so the reply cannot be assigned.
        var fremd = Line("VOSZ", "01", "0000042" + "Rentenversicherung".PadRight(30), receiver: "87654321") + "\r\n"
                    + Dsra01("12345678A120", "P-9", "87654321", "Niemand", "Nie") + "\r\n";
        File.WriteAllText(Path.Combine(_folder, "ERVR0000001.txt"), fremd);

        var output = Start("/import-replies");

        // The output names the failed file with its added prefix.
        Assert.Contains("-ERVR0000001.txt", output);
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "Importfehler")));
        using var session = _db.Database.SessionFactory.OpenSession();
        Assert.Empty(session.Query<FirmaRueckmeldung>().ToList());
    }
}
