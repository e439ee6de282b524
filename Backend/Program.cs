/*
 * Runs one back-end job per call from the command line. For /help or no arguments it prints the
 * usage text. Otherwise it sets up the configuration, the NHibernate logging and the service
 * provider. It then checks the known parameters in a fixed order, runs the first one present,
 * prints the result and returns an exit code. Most jobs work through shared helpers such as
 * DMigration, EveMain, DbUtil and DConfiguration, or through the services that SetUpServices puts
 * into DSystem.ServiceProvider, so SetUp has to run before any of them. InstallWithProgress keeps
 * a progress window responsive while the migration installs on another task.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Quanedex.Entities;
using Eve.DB;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eve.EveServices;
using System.Xml;
using System.Xml.Linq;
using Eve;
using Eve.Elster;
using Eve.Uebertragung.Filters;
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
using Quanedex.Global;
using Quanedex.Oluemp.KomServer;
using Quanedex.Oluemp.KomServer.Extra14.Gkv;
using Quanedex.Common.OSTC;
using Quanedex.Common.OSTC.V2_5;
using Quanedex.Communication;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;

namespace Backend;

/// <summary>
/// The start of the back end: reads its command with DCmdLine (/name:value) and runs that job.
/// </summary>
public static class Program
{
    /// <summary>Runs the job; a mistake ends with the message of what the job threw and exit code 1.</summary>
    public static int Main(string[] args)
    {
        try
        {
            return Run(args);
        }
        catch (Exception e) when (e is EveException or ArgumentException or XmlException or Quanedex.ApplicationManagement.ApplicationManagementException)
        {
            // For these exception types only the message is printed, and the exit code is 1, the
            // same code the jobs return for their own failures.
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Each job returns as soon as its parameter is found, so a command line that names two jobs
    /// runs only the one checked first here.
    /// </summary>
    private static int Run(string[] args)
    {
        var cmd = new DCmdLine(args);
        // Checked before SetUp, so the usage text needs no configuration, database or services.
        if (cmd.ParamExists("help") || args.Length == 0)
        {
            PrintUsage();
            return 0;
        }

        // The whole argument list goes to SetUp, where /environment picks the default settings;
        // config.json is read from the program folder and may be absent.
        SetUp(args, Path.Combine(DSystem.AppDir, "config.json"));
        RegistryFixes.Apply();
        EveMain.Instance.CreateNewOperationId();

        if (cmd.ParamExists("import"))
        {
            var file = cmd.GetParamString("import");
            try
            {
                // Only InvalidDataException and IOException are reported here, with exit code 1;
                // any other exception of the import goes on to Main.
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
            // The name must be one the well-known settings provider knows; otherwise the exit code
            // is 1.
            if (!DefaultWellKnownSettingsProvider.Instance.TryGetWellKnownSetting(name, out var setting))
            {
                Console.Error.WriteLine($"Unknown setting {name}");
                return 1;
            }
            // GetValue(null) reads the property without an instance, so this relies on the setting
            // being a static property.
            Console.WriteLine($"{setting.Name}={setting.Info.GetValue(null)}");
            return 0;
        }

        if (cmd.ParamExists("dbversion"))
        {
            var version = DbUtil.GetMaxDbVersion();
            Console.WriteLine($"DbVersion={version}");
            Console.WriteLine($"MinAppVersion={DbUtil.GetMinAppVersion()}");
            var given = cmd.GetParamString("dbversion");
            // Without a value the database's own version is passed: /dbversion asks
            // UpdatesVorhanden(DbVersion), while /dbversion:5.2 asks UpdatesVorhanden(new
            // Version("5.2")). A value that is not a version makes the constructor throw.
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
            // Without a connection the statement is not run at all, and the exit code is 1.
            if (!con.Connect(0))
            {
                Console.Error.WriteLine("No connection to the database");
                return 1;
            }
            var value = con.ExecuteQueryString(cmd.GetParamString("sql"));
            // An empty result counts as a failure, so a statement whose first value is an empty
            // string is reported the same way.
            if (value == "")
            {
                Console.Error.WriteLine("The statement failed");
                return 1;
            }
            Console.WriteLine(value);
            return 0;
        }
        if (cmd.ParamExists("migration-status"))
        {
            // Loads the migration state from a database session before the three values are read.
            InitializeMigrationStatus();
            Console.WriteLine($"IsMigrated={DMigration.IsMigrated} CanMigrate={DMigration.CanMigrate} LicenseAllowsMigration={DMigration.LicenseAllowsMigration()}");
            return 0;
        }
        if (cmd.ParamExists("migration-check"))
        {
            // Needs no migration state from the database; Agreements prints 0 when the list of
            // required agreements is null.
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
            // The value "server" (/migration-install:server) sets alwaysInstallServer; any other
            // value, or none, leaves it false. The installation status is determined again right
            // before installing.
            InstallWithProgress(DMigration.DetermineInstallationStatusAsync(CancellationToken.None).GetAwaiter().GetResult(), cmd.GetParamString("migration-install") == "server");
            Console.WriteLine("Das neue Lohnabzug ist installiert.");
            return 0;
        }
        if (cmd.ParamExists("migration-request") || cmd.ParamExists("migration-sync") || cmd.ParamExists("migration-finalize"))
        {
            InitializeMigrationStatus();
            // The communicator logs into NullLogger, so nothing of the exchange is logged;
            // request, sync and finalize all use it.
            DMigration.InitializeCommunicator(NullLogger.Instance);
            try
            {
                // Only one of the three runs, checked in the order request, sync, finalize, even
                // when more than one is given.
                if (cmd.ParamExists("migration-request"))
                    DMigration.SendRequest(new Request { OpenUi = new OpenUiRequest { Area = cmd.GetParamString("migration-request") } });
                else if (cmd.ParamExists("migration-sync"))
                {
                    // Only /migration-sync:shutdown tells the new program that this one is
                    // shutting down.
                    DMigration.TriggerSyncNow(cmd.GetParamString("migration-sync") == "shutdown");
                    DSystem.ServiceProvider.GetRequiredService<BackgroundTaskScheduler>().Dispose(); // waits for the job
                }
                else
                    DMigration.TerminateAfterSuccessfulMigrationFinalization().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Any exception of the exchange becomes the migration's error text and exit code
                // 1.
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
            // The reminder is shown only when a backup is due; the flag is printed either way.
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
            // The configurator's result is printed as it is; only DialogResult.OK maps to exit
            // code 0.
            return exitCode == (int)DialogResult.OK ? 0 : 1;
        }
        if (cmd.ParamExists("license"))
        {
            // Only reads: whether a licence file exists, and the two counters.
            Console.WriteLine($"LicenseFile={DSystem.ServiceProvider.GetRequiredService<ILicenseDataStore>().FileExists()} "
                              + $"UnlicensedSendCount={LicenseStatistics.UnlicensedSendCount} UnlicensedPaymentCount={LicenseStatistics.UnlicensedPaymentCount}");
            return 0;
        }

        if (cmd.ParamExists("certstatus"))
        {
            var sender = DSystem.ServiceProvider.GetRequiredService<ISenderInformationAccessor>().Load();
            var active = DSystem.ServiceProvider.GetRequiredService<ISenderCertificates>().ActiveCertificate;
            Console.WriteLine($"Sender={sender.Sender?.Betriebsnummer} IsInitialized={sender.IsInitialized}");
            // Without an active certificate "(none)" is printed; otherwise its subject and the
            // date it expires.
            Console.WriteLine(active == null ? "ActiveCertificate=(none)" : $"ActiveCertificate={active.Subject} valid until {active.NotAfter:yyyy-MM-dd}");
            // Every pending application is listed with its order number and its hash.
            foreach (var request in DSystem.ServiceProvider.GetRequiredService<ISenderCertificateRequestManager>().GetPendingRequests())
                Console.WriteLine($"PendingRequest={request.RawOrderId} Hash={request.RequestId}");
            return 0;
        }
        if (cmd.ParamExists("certfetch"))
        {
            // As the certificate page fetches an issued certificate: newest order first; the first
            // certificate received completes its application and the other pending ones are cancelled.
            var services = DSystem.ServiceProvider;
            var sender = services.GetRequiredService<ISenderInformationAccessor>().Load().Sender;
            var store = services.GetRequiredService<ISenderCertificateRequestStore>();
            // The client talks to the OSTC test server when SysOstcTest is set, otherwise to
            // production, and uses the configured proxy.
            var client = new OSTCClient(new DefaultOstcCertStore(services.GetRequiredService<ISenderInformationAccessor>(),
                    services.GetRequiredService<ISenderCertificateStore>(), services.GetRequiredService<IReceiverCertificates>()),
                DConfiguration.SysOstcTest ? ServerType.Test : ServerType.Production, Eve.OstcConfig.CredentialsV2_5, OSTCClientInfo.Default) { Proxy = ProxyConfiguration.CreateProxy() };
            // Applications are tried from the highest order number down. The text after the first
            // two characters of RawOrderId is parsed as a number: XY12 gives 12 and XY9 gives 9,
            // so XY12 is tried first. An application whose rest is not a number is left out.
            var requests = services.GetRequiredService<ISenderCertificateRequestManager>().GetPendingRequests()
                .Select(x => (request: x, index: int.TryParse(x.RawOrderId.Substring(2), out var index) ? index : -1))
                .Where(x => x.index >= 0).OrderByDescending(x => x.index).Select(x => x.request).ToList();
            foreach (var request in requests)
            {
                OSTCReceivedCertificate received;
                try
                {
                    // A failed download (OSTCException) is printed, and the next application is
                    // tried.
                    received = client.DownloadCertificate(request.GetRequestInfo(sender)).GetAwaiter().GetResult();
                }
                catch (OSTCException e)
                {
                    Console.WriteLine($"{request.RawOrderId}: {e.Message}");
                    continue;
                }
                var chain = new X509Certificate2Collection();
                // The received chain is imported and stored together with the certificate for this
                // application.
                chain.Import(received.CertificateChain);
                store.Complete(request, new X509Certificate2(received.Certificate), chain);
                // ToList copies the other pending applications first, because Cancel changes the
                // store being queried; the completed one is skipped by its Id.
                foreach (var pending in store.Load().Where(x => x.Status == SenderCertificateRequestStatus.Pending && x.Id != request.Id).ToList())
                    store.Cancel(pending);
                Console.WriteLine($"{request.RawOrderId}: certificate stored as the active certificate");
                // Returns after the first certificate received, so the remaining applications are
                // not asked.
                return 0;
            }
            // Exit code 1 in both cases: no application had a usable order number, or none
            // delivered a certificate.
            Console.WriteLine(requests.Count == 0 ? "No pending application with an order number" : "No certificate received");
            return 1;
        }
        if (cmd.ParamExists("receivercerts"))
        {
            // As the certificate page refreshes the receiving offices' certificates when none is valid.
            var store = DSystem.ServiceProvider.GetRequiredService<IReceiverCertificatesStore>();
            // One moment serves for the check, the recorded update time and the final status.
            var now = DateTime.UtcNow;
            if (store.CheckStatus(now) != ReceiverCertificateStatus.Okay)
            {
                var certificates = DSystem.ServiceProvider.GetRequiredService<IReceiverCertificateDownloader>()
                    .DownloadReceiverCertificatesAsync(CertificateStoreConstants.SignatureLatest, CancellationToken.None).GetAwaiter().GetResult();
                // Replaced only when the status was not Okay; otherwise the stored certificates
                // stay as they are.
                store.Set(certificates);
                store.SetLastUpdate(now);
                Console.WriteLine($"{certificates.Count} receiving office certificates fetched");
            }
            // Printed after any download, so it shows the status the download led to.
            Console.WriteLine($"Status={store.CheckStatus(now)}");
            return 0;
        }
        if (cmd.ParamExists("elstervalidate"))
        {
            // A file that is not well-formed XML throws XmlException, which Main turns into exit
            // code 1.
            var document = XDocument.Load(cmd.GetParamString("elstervalidate"));
            // Only /verfahren:ElsterLohn selects the wage-tax rules; anything else, or no
            // /verfahren at all, checks the document as an Anmeldung.
            ElsterDocumentValidation validation = cmd.GetParamString("verfahren") == "ElsterLohn" ? new ElsterLohnValidation() : new ElsterAnmeldungValidation();
            try
            {
                validation.Validate(document);
                Console.WriteLine("No rule errors");
                return 0;
            }
            catch (Exception e) when (e is EveException or AggregateException)
            {
                // An AggregateException prints each inner message on its own line; exit code 2
                // keeps rule errors apart from other failures, which give 1.
                foreach (var error in e is AggregateException all ? all.InnerExceptions.ToArray() : new[] { e })
                    Console.WriteLine(error.Message);
                return 2;
            }
        }

        if (cmd.ParamExists("details"))
        {
            var id = int.Parse(cmd.GetParamString("details"));
            Console.WriteLine(EveMain.Instance.EveGetSvDetails(id));
            var info = EveMain.Instance.GetMessageInfo(id);
            // The record list is printed only when there is message information for the id.
            if (info != null)
                Console.WriteLine($"Records: {string.Join(" ", info.Message.Datensaetze.Select(x => x.KE))}");
            return 0;
        }
        if (cmd.ParamExists("send"))
        {
            var id = int.Parse(cmd.GetParamString("send"));
            var result = EveMain.Instance.EveSvSend(id);
            Console.WriteLine($"Transmission {id}: {result}");
            // Ok and None count as success; every other return code gives exit code 1.
            return result == EveMain.EveSvSendReturnCode.Ok || result == EveMain.EveSvSendReturnCode.None ? 0 : 1;
        }
        if (cmd.ParamExists("receipts"))
        {
            var mandantId = int.Parse(cmd.GetParamString("receipts"));
            EveMain.Instance.EveSvSendQuittungen(mandantId);
            Console.WriteLine($"Open receipts of Mandant {mandantId} sent");
            return 0;
        }
        if (cmd.ParamExists("fetch"))
        {
            // The value is split at commas: /fetch:1,Gkv,VSANRS gives Mandant id 1, transfer
            // method Gkv, procedure VSANRS and no receiver, and a fourth part is passed as the
            // receiver. Enum names are matched ignoring case; an unknown name makes Enum.Parse
            // throw ArgumentException, which Main reports.
            var parts = cmd.GetParamString("fetch").Split(',');
            using var action = new DbAction(true);
            var mandant = action.Session.Load<Mandant>(int.Parse(parts[0]));
            var results = EveMain.Instance.EveSvReceiveKomServerResponses(action.Session, mandant,
                (EveUebertragungsVerfahren)Enum.Parse(typeof(EveUebertragungsVerfahren), parts[1], true),
                (EveMeldeDatenVerfahrensKuerzel)Enum.Parse(typeof(EveMeldeDatenVerfahrensKuerzel), parts[2], true),
                parts.Length > 3 ? parts[3] : null);
            // Commits the action's transaction, if it has one, once all replies are fetched and
            // before they are printed.
            action.Transaction?.Commit();
            foreach (var result in results)
                Console.WriteLine($"Reply {result.ResponseId}: {result.Transfers.Count} transmission(s) {string.Join("; ", result.Flags.Select(x => $"{x.Code} {x.Text}"))}");
            Console.WriteLine($"{results.Count} reply(ies) fetched and acknowledged");
            return 0;
        }

        if (cmd.ParamExists("fetchall"))
        {
            var task = DSystem.ServiceProvider.GetRequiredService<Eve.EveTasks.FetchAllResponses>();
            // An empty /fetchall value means no filter (null); any other value is used as the
            // procedure filter.
            task.FilterName = string.IsNullOrEmpty(cmd.GetParamString("fetchall")) ? null : cmd.GetParamString("fetchall");
            Console.WriteLine(task.Title);
            // Each progress report is printed with the percent right-aligned in three places, for
            // example "  5% " followed by the text.
            var result = Eve.EveTasks.EveTaskRunner.RunAsync(task, (text, percent) => Console.WriteLine($"{percent,3}% {text}"), CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine($"{result.ReceiveCount} reply(ies) received");
            return 0;
        }

        if (cmd.ParamExists("import-replies") || cmd.ParamExists("takeover"))
        {
            // The exchange folder as EveMain reads it; what left it was imported, what landed in
            // Importfehler failed.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QUANEDEX Office", "Datenaustausch");
            // File names only, sorted ordinally; a folder that does not exist counts as empty.
            string[] Files(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray() : new string[0];
            var before = Files(folder);
            // Taken before the import, so that only the failures of this run are counted.
            var failedBefore = Files(Path.Combine(folder, "Importfehler"));
            var count = 0;
            if (cmd.ParamExists("takeover"))
                count = EveMain.Instance.LoadMeldeDaten();
            else
                EveMain.Instance.LoadImportDateien();
            var failed = Files(Path.Combine(folder, "Importfehler")).Except(failedBefore).ToArray();
            var stayed = Files(folder);
            // A file counts as imported when it was there before, is gone now, and no new failed
            // file ends with "-" and its name. Example: before a.xml and b.xml, nothing stayed,
            // new failure 1-b.xml, so the output is "Imported: a.xml".
            Console.WriteLine("Imported: " + string.Join(" ", before.Where(x => !stayed.Contains(x) && !failed.Any(f => f.EndsWith("-" + x)))));
            Console.WriteLine("Failed: " + string.Join(" ", failed));
            if (cmd.ParamExists("takeover"))
                Console.WriteLine($"Taken over from EVEIMPORT: {count}");
            return 0;
        }

        // Reached when no known command is given, for example when only /environment is passed.
        Console.Error.WriteLine("Unknown command. Use /help.");
        return 1;
    }

    /// <summary>
    /// Sets up what the program's classes expect before any job runs: the defaults of the settings
    /// for the environment from the command line (/environment:Test), and the configuration: the
    /// global and the user's settings store over these defaults, overlaid by the file config.json;
    /// NHibernate's logging through NLog, and the services (the database, the certificate services) in
    /// DSystem.ServiceProvider.
    /// </summary>
    public static void SetUp(string[] args, string configFile)
    {
        // The environment is taken from the arguments, and its defaults are kept in
        // DefaultConfiguration, which the builder then uses as its lowest layer.
        LegacyInitialization.DefaultConfiguration = DOffice.CreateDefaultConfiguration(DOffice.GetOfficeEnvironment(args, null));
        // Later sources override earlier ones: the stored global and user settings override the
        // defaults, and config.json overrides both.
        LegacyInitialization.SetConfiguration(new ConfigurationBuilder()
            .AddConfiguration(LegacyInitialization.DefaultConfiguration)
            .AddLegacySettings()
            .AddJsonFile(configFile, optional: true, reloadOnChange: false)
            .Build());

        // NHibernate's loggers are set before the services that use NHibernate are registered.
        NHibernateLogger.SetLoggersFactory(new NLogFactory());
        SetUpServices();
    }

    /// <summary>
    /// The services the program's classes take from DSystem.ServiceProvider: the database and the
    /// sessions, the certificate services, the transfer filters, the clock, the licence query, the
    /// licence store and the background jobs.
    /// Disposing the provider waits for the background jobs.
    /// </summary>
    public static ServiceProvider SetUpServices()
    {
        var services = new ServiceCollection()
            .AddDatabase()
            .AddSocialInsuranceCertificates();
        // The factory reads LegacyInitialization.Configuration the first time IConfiguration is
        // resolved, so SetConfiguration must have run by then; the singleton then keeps that
        // instance.
        services.AddSingleton<IConfiguration>(_ => LegacyInitialization.Configuration);
        services.AddSingleton<ITransferProcedureFilterFactory, DefaultTransferProcedureFilterFactory>();
        services.AddSingleton<ITenantAccessor, DefaultTenantAccessor>();
        services.AddSingleton<IOstcCertificatesAccessor, DefaultOstcCertificatesAccessor>();
        // Each service scope asks the accessor once for its certificates, so each background job's
        // scope gets its own.
        services.AddScoped(sp => sp.GetRequiredService<IOstcCertificatesAccessor>().GetOstcCertificates());
        services.AddSingleton<GkvKomServer>();
        // Transient: each request gives a new task, so a FilterName set on one instance applies to
        // that instance only.
        services.AddTransient<Eve.EveTasks.FetchAllResponses>();
        // The scheduler is a singleton of the provider, so it is disposed with the provider, and
        // its Dispose blocks until its jobs are done.
        services.AddSingleton<IClock>(SystemClock.Instance)
            .AddSingleton<ILicenseQueryFactory, LicenseQueryFactory>()
            .AddSingleton<ILicenseDataStore, DefaultLicenseDataStore>()
            .AddSingleton<BackgroundTaskScheduler>();
        var provider = services.BuildServiceProvider();
        // Stored globally, so code without injection reaches the same services; a second call
        // replaces it.
        DSystem.ServiceProvider = provider;
        return provider;
    }

    private static void InitializeMigrationStatus()
    {
        // The session is open only while the migration status is read and is disposed right after.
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
        // The window's cancel button cancels the token that is handed to the installation.
        window.CancelAction = cancel.Cancel;
        (int? Progress, string Text)? step = null;
        // The progress callback runs on the installation's thread and only stores the latest step
        // under the window's lock; of two steps reported before the next poll, only the second is
        // shown.
        var install = Task.Run(() => DMigration.InstallNewLohnabzugAsync(status, (progress, text) => { lock (window) step = (progress, text); }, alwaysInstallServer, cancel.Token));
        window.Show();
        while (!install.IsCompleted)
        {
            lock (window)
            {
                // Read and cleared under the same lock, so each stored step is drawn once and none
                // slips in between reading and clearing.
                if (step is { } shown)
                    window.SetProgress(shown.Progress, shown.Text);
                step = null;
            }
            // DoEvents keeps the window responsive on this thread; with the 50 ms pause the window
            // is updated at most about 20 times a second.
            Application.DoEvents();
            Thread.Sleep(50);
        }
        window.Close();
        // The window is closed first; GetResult then rethrows here whatever exception the
        // installation ended with.
        install.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Gives the settings store's file name, or "(no file)" when it has none; used in the import
    /// message.
    /// </summary>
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
        Console.WriteLine("  /certstatus               print the current Mandant's sender, its active certificate and pending applications");
        Console.WriteLine("  /certfetch                fetch the issued certificate of a pending application from the trust centre");
        Console.WriteLine("  /receivercerts            fetch the receiving offices' certificates when none is valid; print their status");
        Console.WriteLine("  /elstervalidate:<file>    check an ELSTER document (LStA, or with /verfahren:ElsterLohn a wage-tax one)\n"
                        + "                            and print its rule errors and hints");
        Console.WriteLine("  /details:<id>             print a transmission's details and the records of its message file");
        Console.WriteLine("  /send:<id>                send the prepared transmission with this id");
        Console.WriteLine("  /receipts:<mandantId>     send the open receipts of the replies fetched for a Mandant");
        Console.WriteLine("  /fetchall[:filter]         fetch, take in and acknowledge the replies of all Mandanten once (procedure filter by name)");
        Console.WriteLine("  /fetch:<mandantId>,<transfer method>,<procedure>[,<receiver BN>]\n"
                        + "                            fetch, take in and acknowledge the replies (e.g. /fetch:1,Gkv,VSANRS)");
        Console.WriteLine("  /import-replies            import the reply files of the exchange folder (~/QUANEDEX Office/Datenaustausch);\n"
                        + "                            failed ones go to its folder Importfehler");
        Console.WriteLine("  /takeover                 import the reply files, then take over the prepared messages of EVEIMPORT");
        // /environment is read by SetUp, not by the command checks in Run, so it goes with any
        // command.
        Console.WriteLine("  /environment:<name>       with any command: Production, Test, itsgTestPortal or Development,\n"
                        + "                            unless config.json names an Environment");
    }
}
