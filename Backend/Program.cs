using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NHibernate;
using NodaTime;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Common.Dialogs.Migration;
using Quanedex.Common.License;
using Quanedex.Common.Logging;
using Quanedex.Common.StartSupport;
using Quanedex.Global.TaskScheduler;
using Quanedex.LicenseInformation;
using Quanedex.Next.LegacyCommunication.Models;

namespace Backend;

/// <summary>
/// The start of the back end: reads its command with DCmdLine (/name:value) and runs that job.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var cmd = new DCmdLine(args);
        if (cmd.ParamExists("help") || args.Length == 0)
        {
            PrintUsage();
            return 0;
        }

        SetUp(args, Path.Combine(DSystem.AppDir, "config.json"));
        RegistryFixes.Apply();

        if (cmd.ParamExists("import"))
        {
            var file = cmd.GetParamString("import");
            try
            {
                DConfiguration.SetValues(file);
            }
            catch (Exception e) when (e is InvalidDataException or IOException)
            {
                Console.Error.WriteLine($"Settings not imported: {e.Message}");
                return 1;
            }
            Console.WriteLine($"Settings imported from {file} into {LegacySettings.Global.Describe()} and {LegacySettings.User.Describe()}");
            return 0;
        }
        if (cmd.ParamExists("setting"))
        {
            var name = cmd.GetParamString("setting");
            if (!DefaultWellKnownSettingsProvider.Instance.TryGetWellKnownSetting(name, out var setting))
            {
                Console.Error.WriteLine($"Unknown setting {name}");
                return 1;
            }
            Console.WriteLine($"{setting.Name}={setting.Info.GetValue(null)}");
            return 0;
        }

        if (cmd.ParamExists("dbversion"))
        {
            var version = DbUtil.GetMaxDbVersion();
            Console.WriteLine($"DbVersion={version}");
            Console.WriteLine($"MinAppVersion={DbUtil.GetMinAppVersion()}");
            var given = cmd.GetParamString("dbversion");
            Console.WriteLine($"UpdatesVorhanden={DbUtil.UpdatesVorhanden(given == "" ? version : new Version(given))}");
            Console.WriteLine("Open sessions:");
            Console.Write(SessionStatusLogger.Dump(openOnly: true));
            return 0;
        }
        if (cmd.ParamExists("newid"))
        {
            Console.WriteLine(DbUtil.LegacyIdProvider.NewId(DbUtil.DatabaseHelper.SessionFactory, cmd.GetParamString("newid")));
            return 0;
        }
        if (cmd.ParamExists("sql"))
        {
            using var con = new DDbConnection();
            if (!con.Connect(0))
            {
                Console.Error.WriteLine("No connection to the database");
                return 1;
            }
            Console.WriteLine(con.ExecuteQueryString(cmd.GetParamString("sql")));
            return 0;
        }
        if (cmd.ParamExists("migration-status"))
        {
            InitializeMigrationStatus();
            Console.WriteLine($"IsMigrated={DMigration.IsMigrated} CanMigrate={DMigration.CanMigrate} LicenseAllowsMigration={DMigration.LicenseAllowsMigration()}");
            return 0;
        }
        if (cmd.ParamExists("migration-check"))
        {
            var status = DMigration.DetermineInstallationStatusAsync(CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine($"Client={status.WpfClientPath} ({status.WpfClientUpdateVersion}) Server={status.ServerPath} ({status.ServerUpdateVersion}) "
                              + $"ApplicationManagement={status.ApplicationManagementPath} Agreements={status.RequiredLegalAgreements?.Count ?? 0}");
            return 0;
        }
        if (cmd.ParamExists("migration-install"))
        {
            // Only offered when the database is not migrated yet and the licence allows it.
            InitializeMigrationStatus();
            if (!DMigration.CanMigrate)
            {
                Console.Error.WriteLine("Die Migration ist nicht möglich: bereits migriert oder von der Lizenz nicht erlaubt.");
                return 1;
            }
            InstallWithProgress(DMigration.DetermineInstallationStatusAsync(CancellationToken.None).GetAwaiter().GetResult(), cmd.GetParamString("migration-install") == "server");
            Console.WriteLine("Das neue Lohnabzug ist installiert.");
            return 0;
        }
        if (cmd.ParamExists("migration-request") || cmd.ParamExists("migration-sync") || cmd.ParamExists("migration-finalize"))
        {
            InitializeMigrationStatus();
            DMigration.InitializeCommunicator(NullLogger.Instance);
            try
            {
                if (cmd.ParamExists("migration-request"))
                    DMigration.SendRequest(new Request { OpenUi = new OpenUiRequest { Area = cmd.GetParamString("migration-request") } });
                else if (cmd.ParamExists("migration-sync"))
                {
                    DMigration.TriggerSyncNow(cmd.GetParamString("migration-sync") == "shutdown");
                    DSystem.ServiceProvider.GetRequiredService<BackgroundTaskScheduler>().Dispose(); // waits for the job
                }
                else
                    DMigration.TerminateAfterSuccessfulMigrationFinalization().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(DMigration.GetCommunicationErrorText(ex));
                return 1;
            }
            Console.WriteLine($"Done. IsMigrated={DMigration.IsMigrated}");
            return 0;
        }
        if (cmd.ParamExists("backup"))
        {
            var backup = new Backup();
            Console.WriteLine($"IsBackupRequired={backup.IsBackupRequired}");
            if (backup.IsBackupRequired)
                backup.Show();
            return 0;
        }
        if (cmd.ParamExists("demo"))
        {
            new Demo(IntPtr.Zero).Show();
            return 0;
        }
        if (cmd.ParamExists("register"))
        {
            int exitCode = Configurator.ShowRegistration();
            Console.WriteLine($"Registrierung beendet mit {exitCode}");
            return exitCode == (int)DialogResult.OK ? 0 : 1;
        }
        if (cmd.ParamExists("license"))
        {
            Console.WriteLine($"LicenseFile={DSystem.ServiceProvider.GetRequiredService<ILicenseDataStore>().FileExists()} "
                              + $"UnlicensedSendCount={LicenseStatistics.UnlicensedSendCount} UnlicensedPaymentCount={LicenseStatistics.UnlicensedPaymentCount}");
            return 0;
        }

        Console.Error.WriteLine("Unknown command. Use /help.");
        return 1;
    }

    /// <summary>
    /// Sets up what the program's classes expect before any job runs: the defaults of the settings
    /// for the environment from the command line (/environment:Test), and the configuration: the
    /// global and the user's settings store over these defaults, overlaid by the file config.json;
    /// NHibernate's logging through NLog, and the services (the database) in DSystem.ServiceProvider.
    /// </summary>
    public static void SetUp(string[] args, string configFile)
    {
        LegacyInitialization.DefaultConfiguration = DOffice.CreateDefaultConfiguration(DOffice.GetOfficeEnvironment(args, null));
        LegacyInitialization.SetConfiguration(new ConfigurationBuilder()
            .AddConfiguration(LegacyInitialization.DefaultConfiguration)
            .AddLegacySettings()
            .AddJsonFile(configFile, optional: true, reloadOnChange: false)
            .Build());

        NHibernateLogger.SetLoggersFactory(new NLogFactory());
        SetUpServices();
    }

    /// <summary>
    /// The services the program's classes take from DSystem.ServiceProvider: the database and the
    /// sessions, the clock, the licence query, the licence store and the background jobs.
    /// Disposing the provider waits for the background jobs.
    /// </summary>
    public static ServiceProvider SetUpServices()
    {
        var provider = new ServiceCollection()
            .AddDatabase()
            .AddSingleton<IClock>(SystemClock.Instance)
            .AddSingleton<ILicenseQueryFactory, LicenseQueryFactory>()
            .AddSingleton<ILicenseDataStore, DefaultLicenseDataStore>()
            .AddSingleton<BackgroundTaskScheduler>()
            .BuildServiceProvider();
        DSystem.ServiceProvider = provider;
        return provider;
    }

    private static void InitializeMigrationStatus()
    {
        using var session = DbUtil.DatabaseHelper.SessionFactory.OpenSession();
        DMigration.InitializeMigrationStatus(session);
    }

    /// <summary>
    /// Installs the new payroll program while the progress window shows the steps; its cancel
    /// button cancels the installation. The window is kept alive on this thread while the
    /// installation runs in the background and reports its latest step.
    /// </summary>
    public static void InstallWithProgress(DMigration.InstallationStatus status, bool alwaysInstallServer)
    {
        using var window = new MigrationProgress();
        using var cancel = new CancellationTokenSource();
        window.CancelAction = cancel.Cancel;
        (int? Progress, string Text)? step = null;
        var install = Task.Run(() => DMigration.InstallNewLohnabzugAsync(status, (progress, text) => { lock (window) step = (progress, text); }, alwaysInstallServer, cancel.Token));
        window.Show();
        while (!install.IsCompleted)
        {
            lock (window)
            {
                if (step is { } shown)
                    window.SetProgress(shown.Progress, shown.Text);
                step = null;
            }
            Application.DoEvents();
            Thread.Sleep(50);
        }
        window.Close();
        install.GetAwaiter().GetResult();
    }

    private static string Describe(this ISettingsDatabase database) => database.TryGetFileName(out var file) ? file : "(no file)";

    private static void PrintUsage()
    {
        Console.WriteLine("Usage: Backend.exe /command[:value] ...");
        Console.WriteLine("  /help                     this text");
        Console.WriteLine("  /import:<file>            import a settings file into the global and the user's settings");
        Console.WriteLine("  /setting:<name>           print the value of a setting (e.g. SysDbType)");
        Console.WriteLine("  /dbversion[:<version>]    print the database's version, the lowest program version for it, and whether\n"
                        + "                            updates other than <version> are missing; then the sessions still open");
        Console.WriteLine("  /newid:<table>            take the next ID of a table whose IDs the program assigns");
        Console.WriteLine("  /sql:<statement>          run a statement on the database and print the first value it returns");
        Console.WriteLine("  /migration-status         whether the database is migrated and may be migrated (licence)");
        Console.WriteLine("  /migration-check          what the program management has installed and offers");
        Console.WriteLine("  /migration-install[:server] install the new payroll program (only when the migration is allowed)");
        Console.WriteLine("  /migration-request:<area> open an area of the new payroll program (e.g. oluemp)");
        Console.WriteLine("  /migration-sync[:shutdown] have the new payroll program take over the data now");
        Console.WriteLine("  /migration-finalize       record the migration (token from QUANEDEX_DUE_LEGACYDBID) and tell the new program");
        Console.WriteLine("  /backup                   show the backup reminder when a backup is due");
        Console.WriteLine("  /demo                     show the demo notice of the configurator");
        Console.WriteLine("  /register                 run the configurator's registration (config.exe /k)");
        Console.WriteLine("  /license                  the licence file and the counters of unlicensed use");
        Console.WriteLine("  /environment:<name>       with any command: Production, Test, itsgTestPortal or Development,\n"
                        + "                            unless config.json names an Environment");
    }
}
