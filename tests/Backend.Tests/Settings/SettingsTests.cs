/*
 * Checks the settings layer over its two stores. It covers defaults, which settings go to the user
 * store and which to the global one, encrypted passwords, and the order in which config.json,
 * stored values and the command line win. It also covers paths and keys compared without regard to
 * case, change events, the password history and unreadable encrypted entries. Each test runs in
 * new SettingsFolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Global;
using Xunit;

namespace Backend.Tests.Settings;

public class SettingsTests
{
    [Fact]
    public void Settings_AreReadAndWrittenInBothStoresWithDefaultsAndEncryption()
    {
        using var folders = new SettingsFolders();
        // Settings that were never set read their defaults: tooltips are on and the connection
        // timeout is 30.
        Assert.True(DConfiguration.SysTooltips);
        Assert.Equal(30, DConfiguration.SysConnectionTimeout);

        DConfiguration.SysTooltips = false;
        DConfiguration.SysConnectionTimeout = 45;
        DConfiguration.SysUpdateTime = 7;
        DConfiguration.SysDbUserPassword = "geheim";
        // Running set-up again makes the assertions below read the values from the stores.
        folders.SetUp();

        Assert.False(DConfiguration.SysTooltips);
        Assert.Equal(45, DConfiguration.SysConnectionTimeout);
        Assert.Equal(7, DConfiguration.SysUpdateTime);
        Assert.Equal("geheim", DConfiguration.SysDbUserPassword);
        // UpdateTime goes only to the user store. The database user password goes to the global
        // store, but encrypted.
        Assert.Contains("UpdateTime", File.ReadAllText(folders.UserStore));
        Assert.DoesNotContain("UpdateTime", File.ReadAllText(folders.DefaultGlobalStore));
        Assert.DoesNotContain("geheim", File.ReadAllText(folders.DefaultGlobalStore));
        Assert.True(LegacySettings.Global.Get("datenbank", "dbuserpwd")!.IsEncrypted);

        // Going back to the default removes the entry.
        DConfiguration.SysTooltips = true;
        Assert.Null(LegacySettings.Global.Get(DConfiguration.DefaultPathSys, "ToolTip"));
    }

    [Fact]
    public void Environment_FromCommandLine_IsOverriddenByTheStoredEnvironment()
    {
        using var folders = new SettingsFolders("{}", "/environment:Test");
        // /environment:Test selects the test environment, and that switches on the OSTC test flag.
        Assert.Equal(OfficeEnvironment.Test, DConfiguration.SysEnvironment);
        Assert.True(DConfiguration.SysOstcTest);

        // A stored override wins over the command line. SysEnvironmentNonOverriden still gives the
        // command-line value, and clearing the override brings that value back.
        DConfiguration.SysEnvironmentOverride = OfficeEnvironment.Production;
        Assert.False(DConfiguration.SysOstcTest);
        Assert.Equal(OfficeEnvironment.Test, DConfiguration.SysEnvironmentNonOverriden);

        DConfiguration.SysEnvironmentOverride = null;
        Assert.True(DConfiguration.SysOstcTest);
    }

    [Fact]
    public void ConfigJson_LiesOverTheStores()
    {
        using var folders = new SettingsFolders("{ \"settings\": { \"ConnectionTimeout\": 60 }, \"Environment\": \"itsgTestPortal\" }");
        DConfiguration.SysConnectionTimeout = 45;
        DConfiguration.SysBackupTab = 3;

        // The 60 from config.json wins over the 45 stored above. A setting that config.json does
        // not name keeps its stored 3.
        Assert.Equal(60, DConfiguration.SysConnectionTimeout);
        Assert.Equal(3, DConfiguration.SysBackupTab);
        Assert.Equal(OfficeEnvironment.itsgTestPortal, DConfiguration.SysEnvironment);
    }

    [Fact]
    public void PathsAndKeys_AreComparedWithoutCaseAndLeadingSlash()
    {
        using var folders = new SettingsFolders();
        DConfiguration.OluempDir = Path.Combine(folders.Root, "oluemp");
        DConfiguration.SysDbUpdateAlways = true;

        // The same entry is found whatever the case of the path and with or without slashes at
        // either end. SysDbUpdateAlways is read under the key DbUpdateEver.
        Assert.Equal(Path.Combine(folders.Root, "oluemp"), DConfiguration.GetString("/app/oluemp", "installdir"));
        Assert.True(DConfiguration.GetBool(DConfiguration.DefaultPathDb, "DbUpdateEver"));
        Assert.Equal(Path.Combine(folders.Root, "oluemp"), DConfiguration.GetObject("/APP/OLUEMP/", "InstallDir"));
    }

    [Fact]
    public void ChangesAndOldPasswords_AreReported()
    {
        using var folders = new SettingsFolders();
        var changes = new List<DConfigurationChangedEventArgs>();
        EventHandler<DConfigurationChangedEventArgs> handler = (_, e) => changes.Add(e);
        DConfiguration.ConfigurationChanged += handler;
        try
        {
            // SysBackupDlg starts as true. Setting false twice raises one event, and setting true
            // raises another, so two changes are recorded.
            DConfiguration.SysBackupDlg = false;
            DConfiguration.SysBackupDlg = false;
            DConfiguration.SysBackupDlg = true;
        }
        finally
        {
            DConfiguration.ConfigurationChanged -= handler;
        }

        Assert.Equal(2, changes.Count);
        Assert.Equal(false, changes[0].NewValue);
        Assert.Equal(true, changes[0].OldValue);
        Assert.Equal(true, changes[1].NewValue);

        // Each new password pushes the previous one into DbPwdOld, which keeps five. After pwd1 to
        // pwd7, pwd7 is the current password, pwd1 has dropped out, and the list holds pwd2 to
        // pwd6.
        for (var i = 1; i <= 7; i++)
            DConfiguration.SysDbPwd = "pwd" + i;
        Assert.Equal(new[] { "pwd2", "pwd3", "pwd4", "pwd5", "pwd6" }, DConfiguration.GetValue<string[]>(DConfiguration.DefaultPathDb, "DbPwdOld"));
    }

    [Fact]
    public void EncryptedEntry_UnderAnotherKey_CountsAsMissing()
    {
        using var folders = new SettingsFolders();
        DConfiguration.SysDbUserName = "anwender";
        var keyFile = Path.Combine(Path.GetDirectoryName(folders.DefaultGlobalStore)!, "settings.key");
        // A new key file replaces the one the user name was encrypted with, and the store's write
        // time is moved forward. The test expects the entry to read as its default.
        File.WriteAllBytes(keyFile, new byte[64]);
        File.SetLastWriteTimeUtc(folders.DefaultGlobalStore, DateTime.UtcNow.AddMinutes(1));

        Assert.Equal(DConfiguration.SysDbUserNameDefault, DConfiguration.SysDbUserName);
    }
}
