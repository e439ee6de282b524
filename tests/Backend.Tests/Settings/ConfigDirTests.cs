/*
 * Checks how the settings follow a moved settings folder and when the client database must be made
 * again. The tests expect UpdateConfigDirPaths to return true when it has changed something and
 * false when it is called again straight after. IsClientMdbUpdateRequired compares the current
 * database settings with the folder and database folder passed to RememberCurrentValues.
 */
using System.IO;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Xunit;

namespace Backend.Tests.Settings;

public class ConfigDirTests
{
    [Fact]
    public void MovedConfigFolder_IsDetected_AndTakesItsDatabaseFolderAlong()
    {
        using var folders = new SettingsFolders();
        var oldDir = DConfiguration.SysConfigDir;
        DConfiguration.SysDbDirUnexpanded = Path.Combine(oldDir, "db");
        DConfiguration.SysLogPath = Path.Combine(folders.Root, "log");

        // The first call returns true, and a second call with nothing changed in between returns
        // false.
        Assert.True(DConfiguration.UpdateConfigDirPaths());
        Assert.False(DConfiguration.UpdateConfigDirPaths());

        // The settings folder is copied elsewhere and config.json names the new place.
        var newDir = Path.Combine(folders.Root, "moved");
        Directory.CreateDirectory(newDir);
        foreach (var file in Directory.GetFiles(oldDir))
            File.Copy(file, Path.Combine(newDir, Path.GetFileName(file)));
        File.WriteAllText(folders.ConfigFile, "{ \"System\": { \"SettingsDbDir\": \"" + newDir + "\" } }");
        // Running the start's set-up again makes the settings read the new folder from
        // config.json. A client.mdb is then put in the user settings folder, so the test can check
        // that the update removes it.
        folders.SetUp();
        Directory.CreateDirectory(SettingsConfiguration.UserSettingsDirectory);
        var clientMdb = Path.Combine(SettingsConfiguration.UserSettingsDirectory, "client.mdb");
        File.WriteAllText(clientMdb, "");

        Assert.Equal(DFile.AddDirSeparator(newDir), DConfiguration.SysConfigDir);
        Assert.True(DConfiguration.UpdateConfigDirPaths());
        // The database folder keeps its place under the settings folder. The log path, which was
        // set outside the old folder, becomes the Log folder under the new one.
        Assert.Equal(DFile.AddDirSeparator(Path.Combine(newDir, "db")), DConfiguration.SysDbDir);
        Assert.Equal(DFile.AddDirSeparator(Path.Combine(newDir, "Log")), DConfiguration.SysLogPath);
        Assert.False(File.Exists(clientMdb));
        Assert.False(DConfiguration.UpdateConfigDirPaths());
    }

    [Fact]
    public void ChangedDatabaseSettings_RequireANewClientDatabase()
    {
        using var folders = new SettingsFolders();
        DConfiguration.RememberCurrentValues(DConfiguration.SysConfigDir, DConfiguration.SysDbDirUnexpanded);
        Assert.False(DConfiguration.IsClientMdbUpdateRequired(DConfiguration.SysConfigDir, DConfiguration.SysDbDirUnexpanded));

        DConfiguration.SysDbType = DDatabaseType.Server;
        // A different database type counts as a change against the remembered values, and so does
        // a different database user password.
        Assert.True(DConfiguration.IsClientMdbUpdateRequired(DConfiguration.SysConfigDir, DConfiguration.SysDbDirUnexpanded));

        DConfiguration.SysDbType = DDatabaseType.Embedded;
        DConfiguration.SysDbUserPassword = "anders";
        Assert.True(DConfiguration.IsClientMdbUpdateRequired(DConfiguration.SysConfigDir, DConfiguration.SysDbDirUnexpanded));
    }
}
