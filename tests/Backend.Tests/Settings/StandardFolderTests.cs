/*
 * Checks where the standard folders are placed and that they are created when read. It also checks
 * that a database folder containing environment variables is stored as written and expanded only
 * when read.
 */
using System;
using System.IO;
using Quanedex.Common;
using Xunit;

namespace Backend.Tests.Settings;

public class StandardFolderTests
{
    [Fact]
    public void StandardFolders_AreMadeBelowTheirRoots()
    {
        using var folders = new SettingsFolders();
        DConfiguration.SysExportDefault = Path.Combine(folders.Root, "export");

        var monthDir = DConfiguration.GetExportDatumFirma("Müller/Sohn: GmbH", new DateTime(2024, 3, 5));

        // Characters that are not allowed in a file name become spaces, so "Müller/Sohn: GmbH"
        // turns into a name with two spaces before GmbH. March 2024 gives the month folder
        // Export_2024_03.
        Assert.Equal(DFile.AddDirSeparator(Path.Combine(folders.Root, "export", "Müller Sohn  GmbH", "Export_2024_03")), monthDir);
        Assert.True(Directory.Exists(monthDir));
        Assert.True(Directory.Exists(DConfiguration.GetExportStammdatenFirma("A")));
        // With no settings of their own, the Log and Datenbank folders lie under the settings
        // folder, and the database file there is office.fdb.
        Assert.Equal(DFile.AddDirSeparator(Path.Combine(DConfiguration.SysConfigDir, "Log")), DConfiguration.SysLogPath);
        Assert.True(Directory.Exists(DConfiguration.SysLogPath));
        Assert.Equal(DFile.AddDirSeparator(Path.Combine(DConfiguration.SysConfigDir, "Datenbank")), DConfiguration.SysDbDir);
        Assert.Equal(Path.Combine(DConfiguration.SysDbDir, "office.fdb"), DConfiguration.SysDbName);
    }

    [Fact]
    public void DatabaseFolder_ExpandsVariablesOnlyWhenRead()
    {
        using var folders = new SettingsFolders();
        Environment.SetEnvironmentVariable("QUANEDEX_TEST_DATA", folders.Root);
        try
        {
            DConfiguration.SysDbDir = "%QUANEDEX_TEST_DATA%/db";

            Assert.Equal("%QUANEDEX_TEST_DATA%/db/", DConfiguration.SysDbDirUnexpanded);
            // The read value has the variable replaced and a trailing separator added. The
            // database file name is built on that expanded folder.
            Assert.Equal(folders.Root + "/db/", DConfiguration.SysDbDir);
            Assert.Equal(folders.Root + "/db/office.fdb", DConfiguration.SysDbName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUANEDEX_TEST_DATA", null);
        }
    }
}
