/*
 * Checks the migration flow: the licence rule, the finalization that stores the database token,
 * requests and channel locks over the pipe, and installation through program management. Tests
 * that need other processes use MigrationStandIns, which sets environment variables and a static
 * path searcher and resets them on Dispose. DMigration keeps its state in static members, so
 * ForgetDatabaseToken clears DatabaseToken before and after the tests that set it. The tests that
 * start the new program compare the records it logs, in order, with the requests that were sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Backend.Tests.Database;
using Backend.Tests.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NodaTime;
using Quanedex.ApplicationManagement;
using Quanedex.Common;
using Quanedex.Entities;
using Quanedex.License.Products;
using Quanedex.LicenseInformation;
using Quanedex.Next.LegacyCommunication.Models;
using Xunit;

namespace Backend.Tests;

public class MigrationTests
{
    /// <summary>
    /// Sets the static property to null through reflection.
    /// </summary>
    private static void ForgetDatabaseToken() => typeof(DMigration).GetProperty(nameof(DMigration.DatabaseToken))!.SetValue(null, null);

    [Fact]
    public void LicenceRefusal_BlocksMigration_FinalizationStoresTheToken()
    {
        using var db = new TestDatabase();
        using var standIns = new MigrationStandIns();
        ForgetDatabaseToken();
        try
        {
            // Not migrated, not finalizing: only the licence (the stand-in always refuses) blocks it.
            Assert.Equal(0, Program.Main(new[] { "/migration-status" }));
            // The licence refusal makes "/migration-install" exit with 1.
            Assert.Equal(1, Program.Main(new[] { "/migration-install" }));
            Assert.False(DMigration.IsMigrated);
            Assert.False(DMigration.LicenseAllowsMigration());
            Assert.False(DMigration.CanMigrate);

            // The new program starts the finalization with the token (and a port without its
            // password) in the environment; the start ends itself by closing its main window.
            standIns.StartNext("db-1");
            // The exit code is not checked; success shows as the MigrationSuccessNotice record in
            // the new program's log.
            MigrationStandIns.RunStart(new[] { "QUANEDEX_DUE_LEGACYDBID=db-1", "QUANEDEX_DUE_MEHRPLATZ_PORT=4711" }, "/migration-finalize");
            Assert.Contains("MigrationSuccessNotice", standIns.NextRecords);

            using var session = db.Database.SessionFactory.OpenSession();
            var stored = session.Query<GlobalSettings>().ToList();
            Assert.Equal("db-1", stored.Single(x => x.Key == DMigration.GlobalSettingsMigrationDbTokenKey).Value);
            // After finalization the port setting is absent from GlobalSettings.
            Assert.DoesNotContain(stored, x => x.Key == DMigration.GlobalSettingsMigrationMehrplatzPort);

            // Reads the token from the settings stored in this session's database.
            DMigration.InitializeMigrationStatus(session);
            Assert.True(DMigration.IsMigrated);
            Assert.Equal("db-1", DMigration.DatabaseToken);
            // A database that is already migrated cannot be migrated again.
            Assert.False(DMigration.CanMigrate);

            // An empty stored token counts as not migrated.
            using (var tx = session.BeginTransaction())
            {
                stored.Single(x => x.Key == DMigration.GlobalSettingsMigrationDbTokenKey).Value = "";
                tx.Commit();
            }
            // The token is cleared first, so the status is read again from the stored empty value.
            ForgetDatabaseToken();
            DMigration.InitializeMigrationStatus(session);
            Assert.False(DMigration.IsMigrated);
        }
        finally
        {
            ForgetDatabaseToken();
        }
    }

    /// <summary>
    /// Serves as both factory and query: Create returns this object for any time, so every check
    /// sees the same variant, seat count and modules.
    /// </summary>
    private sealed class FixedLicense : ILicenseQueryFactory, ILicenseQuery
    {
        public FixedLicense(LicenseVariant variant, int seats, params string[] modules)
        {
            OfficeVariant = variant;
            Seats = seats;
            Modules = modules;
        }

        public LicenseVariant OfficeVariant { get; }

        public int Seats { get; }

        private string[] Modules { get; }

        public bool HasModule(string module) => Modules.Contains(module);

        public ILicenseQuery Create(DateTime utcNow) => this;
    }

    [Fact]
    public void LicenceRule_RefusesSeveralSeats_AndEveryOtherVariant()
    {
        // A Single licence with 2 seats and a Profi licence with 1 seat must both be refused.
        foreach (var license in new[] { new FixedLicense(LicenseVariant.Single, 2), new FixedLicense(LicenseVariant.Profi, 1) })
        {
            DSystem.ServiceProvider = new ServiceCollection().AddSingleton<IClock>(SystemClock.Instance).AddSingleton<ILicenseQueryFactory>(license).BuildServiceProvider();
            Assert.False(DMigration.LicenseAllowsMigration());
        }
    }

    [Fact]
    public async Task Requests_CarryTokenAndLock_ErrorsBecomeExceptions_SyncRunsInTheBackground()
    {
        using var folders = new SettingsFolders();
        using var standIns = new MigrationStandIns();
        standIns.StartNext("db-2");
        using var services = Program.SetUpServices();
        // The token is set in the environment only while InitializeMigrationStatus runs with a
        // null session, and removed right afterwards.
        Environment.SetEnvironmentVariable("QUANEDEX_DUE_LEGACYDBID", "db-2");
        DMigration.InitializeMigrationStatus(null!);
        Environment.SetEnvironmentVariable("QUANEDEX_DUE_LEGACYDBID", null);
        DMigration.InitializeCommunicator(NullLogger.Instance);

        await DMigration.SendRequestAsync(new Request { OpenUi = new OpenUiRequest { Area = "oluemp" } });
        // The new program answers area "lohn" with an UnknownRequest error, which arrives as an
        // exception containing that text; this request leaves no record in the log.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => DMigration.SendRequestAsync(new Request { OpenUi = new OpenUiRequest { Area = "lohn" } }));
        Assert.Contains("UnknownRequest", error.Message);

        // One channel lock, shared by the handles of one category, released by the last one.
        var first = DMigration.GetOrOpenLock("ui");
        var second = DMigration.GetOrOpenLock("ui");
        // While the "ui" lock is held, asking for a lock of another category throws.
        Assert.Throws<Exception>(() => DMigration.GetOrOpenLock("sync"));
        Assert.Equal(first.LockToken, second.LockToken);
        DMigration.SendRequest(new Request { OpenUi = new OpenUiRequest { Area = "oluemp" } });
        first.Dispose();
        // A second Dispose of the same handle does not release the lock: the next request is still
        // logged as locked, and Unlock comes only after the second handle is disposed.
        first.Dispose();
        DMigration.SendRequest(new Request { OpenUi = new OpenUiRequest { Area = "oluemp" } });
        await second.DisposeAsync();

        // Passing false gives the "Sync shutdown=False" record.
        DMigration.TriggerSyncNow(false);
        services.Dispose(); // waits for the background job
        // Only the first request goes out without a lock; "Lock" is logged once for both handles,
        // and "Unlock" once after the last handle is released.
        Assert.Equal(new[] { "OpenUi oluemp", "Lock", "OpenUi oluemp locked", "OpenUi oluemp locked", "Unlock", "Sync shutdown=False" }, standIns.NextRecords);
    }

    [Fact]
    public void Installation_AcceptsAgreements_InstallsMissingApplications_ThenUpdates()
    {
        using var folders = new SettingsFolders();
        using var standIns = new MigrationStandIns();
        using var services = Program.SetUpServices();
        // Each line names an application and its version; the agreement line names the agreement
        // and its version.
        standIns.Feed("next-wpf|1.0", "next-server|2.0", "application-management-win|1.0", "agreement|agb|3");

        var status = DMigration.DetermineInstallationStatusAsync(CancellationToken.None).Result;
        // Before installing there is no WPF client path, and the one agreement "agb" still has to
        // be accepted.
        Assert.Null(status.WpfClientPath);
        Assert.Equal("agb", status.RequiredLegalAgreements.Single().Name);

        // Passing alwaysInstallServer: true installs the server as well.
        Program.InstallWithProgress(status, alwaysInstallServer: true);

        status = DMigration.DetermineInstallationStatusAsync(CancellationToken.None).Result;
        Assert.EndsWith("next-wpf", status.WpfClientPath);
        Assert.EndsWith("next-server", status.ServerPath);
        Assert.NotNull(status.ApplicationManagementPath);
        Assert.Empty(status.RequiredLegalAgreements);
        Assert.Null(status.WpfClientUpdateVersion);

        // next-wpf is listed with 1.0, 1.2 and 1.1; the update version is the highest, 1.2, not
        // the last one listed. The server has no newer version.
        standIns.Feed("next-wpf|1.0", "next-wpf|1.2", "next-wpf|1.1", "next-server|2.0", "application-management-win|1.0", "agreement|agb|3");
        status = DMigration.DetermineInstallationStatusAsync(CancellationToken.None).Result;
        Assert.Equal("1.2", status.WpfClientUpdateVersion);
        Assert.Null(status.ServerUpdateVersion);

        var reported = new List<(int? Progress, string Text)>();
        // The reports are collected under a lock, because the callback may run on another thread.
        DMigration.InstallNewLohnabzugAsync(status, (progress, text) => { lock (reported) reported.Add((progress, text)); }, false, CancellationToken.None).Wait();
        Assert.Equal("Update wird durchgeführt", reported[0].Text);
        // At least one report with a progress value has text ending in that value, such as "(40
        // %)".
        Assert.Contains(reported, r => r.Progress != null && r.Text.EndsWith($"({r.Progress} %)"));
        Assert.Null(DMigration.DetermineInstallationStatusAsync(CancellationToken.None).Result.WpfClientUpdateVersion);
    }

    [Fact]
    public void ProgramManagement_NotFound_IsReported()
    {
        using var folders = new SettingsFolders();
        using var standIns = new MigrationStandIns();
        // Overrides the path that MigrationStandIns set with a file that does not exist; Dispose
        // clears the variable again.
        Environment.SetEnvironmentVariable("DLVERCTL_VERCTLPATH", Path.Combine(standIns.Root, "missing.exe"));
        // Wait wraps the failure in an AggregateException; the inner exception carries
        // ErrorCode.TargetNotFound.
        var error = Assert.Throws<AggregateException>(() => DMigration.DetermineInstallationStatusAsync(CancellationToken.None).Wait());
        Assert.Equal(ErrorCode.TargetNotFound, Assert.IsType<ApplicationManagementException>(error.InnerException).Code);
    }
}
