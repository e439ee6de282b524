/*
 * Checks the start program's support features by running Program.Main with start arguments, using
 * config.exe beside the test assembly as the configurator. A polling timer closes any dialog shown
 * inside the modal loop and reports that it appeared. A backup reminder is due only while it is
 * switched on, and once 60 days have passed since the last backup.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Backend.Tests.Settings;
using Microsoft.Win32;
using Quanedex.Common;
using Quanedex.Common.StartSupport;
using Xunit;

namespace Backend.Tests;

public class StartSupportTests
{
    private static readonly string Bin = Path.GetDirectoryName(typeof(StartSupportTests).Assembly.Location)!;

    /// <summary>
    /// Closes the configurator's dialog of the given type once the modal loop shows it.
    /// </summary>
    private static Timer CloseWhenShown(string typeName, Action shown)
    {
        // A WinForms timer ticks through the message loop, so it keeps firing while a modal
        // dialog's loop blocks Main.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (_, __) =>
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType().FullName == typeName)
                {
                    shown();
                    form.Close();
                    // Only one matching form is closed per tick. The timer keeps running until the
                    // caller disposes it.
                    return;
                }
            }
        };
        timer.Start();
        return timer;
    }

    [Fact]
    public void Backup_IsDueAfterSixtyDays_AndShowingItResetsTheReminder()
    {
        using var folders = new SettingsFolders();
        Configurator.ConfigExePath = Path.Combine(Bin, "config.exe");
        DConfiguration.SysBackupDlg = true;
        // With the reminder on and the last-backup value from the new settings folders, a backup
        // is due.
        Assert.True(new Backup().IsBackupRequired);
        DConfiguration.SysLastBackup = DateTime.Today.AddDays(-59);
        Assert.False(new Backup().IsBackupRequired);
        DConfiguration.SysLastBackup = DateTime.Today.AddDays(-60);
        Assert.True(new Backup().IsBackupRequired);
        DConfiguration.SysBackupDlg = false;
        Assert.False(new Backup().IsBackupRequired);

        DConfiguration.SysBackupDlg = true;
        bool shown = false;
        using (CloseWhenShown("Quanedex.BackupInfoForm", () => shown = true))
            Assert.Equal(0, Program.Main(new[] { "/backup" }));
        Assert.True(shown);
        // Showing the backup dialog sets the last backup to today, which clears the reminder.
        Assert.Equal(DateTime.Today, DConfiguration.SysLastBackup);
        Assert.False(new Backup().IsBackupRequired);
    }

    [Fact]
    public void Demo_ShowsTheConfiguratorsDemoDialog()
    {
        using var folders = new SettingsFolders();
        Configurator.ConfigExePath = Path.Combine(Bin, "config.exe");
        bool shown = false;
        using (CloseWhenShown("Quanedex.DemoStart", () => shown = true))
            Assert.Equal(0, Program.Main(new[] { "/demo" }));
        Assert.True(shown);
    }

    [Fact]
    public void Registration_RunsTheConfigurator_AndNeverSucceeds()
    {
        using var folders = new SettingsFolders();
        Configurator.ConfigExePath = Path.Combine(Bin, "config.exe");
        // The registration dialog ends as Cancel, and a start with /register then makes Main
        // return 1.
        Assert.Equal((int)DialogResult.Cancel, Configurator.ShowRegistration());
        Assert.Equal(1, Program.Main(new[] { "/register" }));
    }

    [Fact]
    public void Start_EnablesStrongCryptoForTheFramework()
    {
        using var folders = new SettingsFolders();
        Assert.Equal(0, Program.Main(new[] { "/license" }));
        // After the /license start, SchUseStrongCrypto is expected under the .NET Framework key in
        // the local machine registry.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319");
        Assert.NotNull(key?.GetValue("SchUseStrongCrypto"));
    }
}
