/*
 * Coordinates the hand-over of this installation to a separate application that it talks to
 * through a legacy communication pipe, and installs or updates that application's components.
 * Migration state comes from an environment variable or a stored GlobalSettings row, and together
 * with the license it decides CanMigrate. Every request to the other application goes through one
 * shared LegacyCommunicator and carries the database token. When a channel lock is held, the
 * request also carries that lock's token; the lock is shared and reference-counted across callers
 * of one category. Synchronous wrappers run the async work on the thread pool and block until it
 * finishes. Discovering and installing components goes through an application-management
 * connector, which is elevated when the process does not run as admin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quanedex.ApplicationManagement;
using Quanedex.ApplicationManagement.CommonApplications;
using Quanedex.ApplicationManagement.Connector;
using Quanedex.ApplicationManagement.Ipc;
using Quanedex.ApplicationManagement.Platform;
using Quanedex.Common.Migration;
using Quanedex.Entities;
using Quanedex.Global.TaskScheduler;
using Quanedex.LicenseInformation;
using Quanedex.License.Products;
using Quanedex.Next.LegacyCommunication;
using Quanedex.Next.LegacyCommunication.Models;
using static Quanedex.Common.DbUtil;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NHibernate;
using NHibernate.Linq;
using NodaTime;

namespace Quanedex.Common
{
    public static class DMigration
    {
        /// <summary>
        /// Default timeout in seconds after which locked operations are released again.
        /// </summary>
        private const int LockTimeoutSeconds = 60 * 20;

        /// <summary>
        /// These are GlobalSettings keys written by TerminateAfterSuccessfulMigrationFinalization.
        /// Only the token key is read back, by InitializeMigrationStatus.
        /// </summary>
        public const string GlobalSettingsMigrationDbTokenKey = "migrationDbToken";
        public const string GlobalSettingsMigrationMehrplatzPort = "migrationMpPort";
        public const string GlobalSettingsMigrationMehrplatzPassword = "migrationMpPass";

        /// <summary>
        /// Guards _syncPending, the channel lock count and category, and the replacement of
        /// _currentChannelLock. It is shared by the static methods and by every MigrationLock
        /// instance.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// The one underlying channel lock behind all IMigrationLock handles currently handed out,
        /// or null when none is held.
        /// </summary>
        private static LegacyCommunicatorChannelLock _currentChannelLock;
        /// <summary>
        /// The number of MigrationLock handles not yet disposed. The shared lock is released when
        /// this drops to zero.
        /// </summary>
        private static int _channelLockCount = 0;
        /// <summary>
        /// The only category that may join the currently open channel lock. Any other category is
        /// rejected until the lock is released.
        /// </summary>
        private static string _channelLockAllowedCategory;
        /// <summary>
        /// Null until InitializeCommunicator runs. While it is null, GetMigratedCommunicator throws
        /// NoCommunicatorException.
        /// </summary>
        private static LegacyCommunicator _communicator;
        /// <summary>
        /// Holds the last value passed to TriggerSyncNow. It is internal so other code in the
        /// assembly can read it.
        /// </summary>
        internal static bool _shutdown = true;
        /// <summary>
        /// True from the moment TriggerSyncNow schedules a job until NotifySyncStarted runs.
        /// Repeated triggers in that window add no further jobs.
        /// </summary>
        private static bool _syncPending = false;

        public static bool IsMigrated => DatabaseToken != null;

        public static bool CanMigrate { get; private set; }

        /// <summary>
        /// Evaluated once, at type initialization, from the process command line.
        /// </summary>
        public static bool IsMigrationFinalizationRequested { get; }
            = Environment.GetCommandLineArgs().Contains("/due-finalize");

        public static string DatabaseToken { get; private set; }


        /// <summary>
        /// DetermineInstallationStatusAsync fills this and InstallNewLohnabzugAsync consumes it. A
        /// null path makes that component an install candidate. A non-null update version on an
        /// installed component makes it an update target.
        /// </summary>
        public class InstallationStatus
        {
            public string WpfClientPath { get; set; }
            public string ServerPath { get; set; }
            public string ApplicationManagementPath { get; set; }

            public string WpfClientUpdateVersion { get; set; }
            public string ServerUpdateVersion { get; set; }

            public IReadOnlyList<RequiredLegalAgreementType> RequiredLegalAgreements { get; set; }
        }


        /// <summary>
        /// The environment variable takes precedence over the stored setting. For example, if the
        /// variable is set to "abc", that value is used even when a different token is stored; if
        /// the variable is empty, a non-empty stored value is used; otherwise the token keeps its
        /// current value.
        /// </summary>
        public static void InitializeMigrationStatus(ISession session)
        {
            string envDatabaseToken = Environment.GetEnvironmentVariable("QUANEDEX_DUE_LEGACYDBID");

            if (string.IsNullOrEmpty(envDatabaseToken))
            {
                // Database token has been migrated successfully
                if (session.Query<GlobalSettings>().FirstOrDefault(x => x.Key == GlobalSettingsMigrationDbTokenKey)?.Value is string dbToken && !string.IsNullOrEmpty(dbToken))
                {
                    DatabaseToken = dbToken;
                }
            }
            else
            {
                DatabaseToken = envDatabaseToken;
            }

            // Migration is ruled out once a token exists or when finalization was requested. For
            // example, with no token and no flag, the license alone decides.
            bool canMigrate = !IsMigrated && !IsMigrationFinalizationRequested;
            // The license check can only turn the result off, never on.
            if (!LicenseAllowsMigration())
            {
                canMigrate = false;
            }

            CanMigrate = canMigrate;
        }


        /// <summary>
        /// Requires a token, stores the settings in one transaction, refreshes the migration
        /// status, sends a success notice and closes the main window. The commit happens before the
        /// notice is sent, so the token stays stored even if sending fails.
        /// </summary>
        public static async Task TerminateAfterSuccessfulMigrationFinalization() // neuer Lohnabzug has acknowledged that the database is migrated
        {
            if (string.IsNullOrEmpty(DatabaseToken))
            {
                throw new InvalidOperationException("Ein Migrationsparameter fehlt");
            }

            string? verctlFinalizationSessionPort = Environment.GetEnvironmentVariable("QUANEDEX_DUE_MEHRPLATZ_PORT");
            string? verctlFinalizationSessionPassword = Environment.GetEnvironmentVariable("QUANEDEX_DUE_MEHRPLATZ_PASSWORT");
            // The session values are stored only when both variables are non-empty. If only one is
            // set, neither is written.
            bool hasVerctlSession = !string.IsNullOrEmpty(verctlFinalizationSessionPort) && !string.IsNullOrEmpty(verctlFinalizationSessionPassword);

            using (var session = DatabaseHelper.SessionFactory.OpenSession())
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Store database token so that we can always launch the migrated client later
                    session.SaveOrUpdate(new GlobalSettings
                    {
                        Key = GlobalSettingsMigrationDbTokenKey,
                        Value = DatabaseToken,
                    });

                    if (hasVerctlSession)
                    {
                        // Store port and password to continue verctl session in the migrated Winpascal installation
                        session.SaveOrUpdate(new GlobalSettings
                        {
                            Key = GlobalSettingsMigrationMehrplatzPort,
                            Value = verctlFinalizationSessionPort,
                        });

                        session.SaveOrUpdate(new GlobalSettings
                        {
                            Key = GlobalSettingsMigrationMehrplatzPassword,
                            Value = verctlFinalizationSessionPassword,
                        });
                    }

                    // A single commit covers the token and, when present, both session values.
                    transaction.Commit();
                }

                // Reusing the session re-reads the token. Because IsMigrated is now true,
                // CanMigrate becomes false.
                InitializeMigrationStatus(session);
            }

            // SendRequestAsync attaches the token. It throws if no communicator exists or the
            // response carries an error.
            await SendRequestAsync(new Request { MigrationSuccessNotice = new MigrationSuccessNoticeRequest() });

            // CloseMainWindow asks the main window to close instead of terminating the process.
            Process.GetCurrentProcess().CloseMainWindow();
        }


        /// <summary>
        /// Allows migration only for the Single variant with at most one seat and without the "nw"
        /// module. For example, Single with 1 seat returns true, Single with 3 seats returns false,
        /// and Profi returns false.
        /// </summary>
        public static bool LicenseAllowsMigration()
        {
            var allows = false;

            // The services are resolved on every call. The current instant is converted to a UTC
            // DateTime, which builds the license query.
            var clock = DSystem.ServiceProvider.GetRequiredService<IClock>();
            var licenseQueryFactory = DSystem.ServiceProvider.GetRequiredService<ILicenseQueryFactory>();

            var currentTime = clock.GetCurrentInstant().ToDateTimeUtc();
            var query = licenseQueryFactory.Create(currentTime);

            switch (query.OfficeVariant)
            {
                case LicenseVariant.Single:
                    // Seats of 0 or 1 both count as a single user here.
                    bool multipleUsers = query.Seats > 1;
                    bool payrollPlus = query.HasModule("nw");

                    if (!multipleUsers && !payrollPlus)
                    {
                        allows = true;
                    }

                    break;

                // These variants, like any variant not listed, never allow migration.
                case LicenseVariant.Standard:
                case LicenseVariant.Profi:
                case LicenseVariant.Enterprise:
                case LicenseVariant.MigrateNow:
                    allows = false;
                    break;
                
                default:
                    allows = false;
                    break;
            }

            return allows;
        }


        /// <summary>
        /// Schedules MigrationSyncTask under the name "MIGRATION.SYNC", depending on "DB.INIT". A
        /// second call before NotifySyncStarted returns without scheduling, but it still overwrites
        /// _shutdown.
        /// </summary>
        public static void TriggerSyncNow(bool shutdown)
        {
            _shutdown = shutdown;

            lock (_lock)
            {
                if (_syncPending)
                {
                    return;
                }

                _syncPending = true;
            }
            
            // The scheduler is resolved and the job added outside the lock, once the flag has been
            // claimed.
            var scheduler = DSystem.ServiceProvider.GetRequiredService<BackgroundTaskScheduler>();
            scheduler.AddJob<MigrationSyncTask>("MIGRATION.SYNC", null, new string[] { "DB.INIT" });
        }


        /// <summary>
        /// Clearing the flag lets the next TriggerSyncNow schedule another job, even while the
        /// current one is still running.
        /// </summary>
        public static void NotifySyncStarted()
        {
            lock (_lock)
            {
                _syncPending = false;
            }
        }


        /// <summary>
        /// Disposes any previous communicator first, so only one pipe client is active. Incoming
        /// requests from the other side go to LegacyCommunicatorNoHandler.Instance.
        /// </summary>
        public static void InitializeCommunicator(ILogger logger)
        {
            _communicator?.Dispose();

            var clientPipe = LegacyCommunicationPipe.StartClient(logger);
            _communicator = new LegacyCommunicator(clientPipe, LegacyCommunicatorNoHandler.Instance, logger);
            _communicator.Start();
        }


        /// <summary>
        /// Returns false, with a null out value, while InitializeCommunicator has not run.
        /// </summary>
        public static bool TryGetMigratedCommunicator(out LegacyCommunicator communicator)
        {
            communicator = _communicator;
            return communicator != null;
        }

        
        /// <summary>
        /// Overwrites the token and the lock token on the caller's request object. The lock token
        /// is null when no channel lock is open. An error in the response becomes an
        /// ErrorResponseException, so callers only see responses that carry no error.
        /// </summary>
        public static async Task<Response> SendRequestAsync(Request request)
        {
            request.DatabaseToken = DatabaseToken;
            request.ChannelLockToken = _currentChannelLock?.LockToken;

            var communicator = GetMigratedCommunicator();
            var response = (await communicator.RequestAsync(request).ConfigureAwait(false)).Response;

            EnsureNoError(response);

            return response;
        }


        /// <summary>
        /// Blocks the calling thread until the request completes. The request runs on the thread
        /// pool, so continuations do not need the caller's synchronization context.
        /// </summary>
        public static Response SendRequest(Request request)
            => AsyncDeadlockPrevention(() => SendRequestAsync(request)); // synchronous for convenience in main thread - not allowed in background job threads!


        /// <summary>
        /// Handles returned by GetOrOpenLock. Disposing the last outstanding handle releases the
        /// shared channel lock.
        /// </summary>
        public interface IMigrationLock : IDisposable, IAsyncDisposable
        {
            string LockToken { get; }
        }


        /// <summary>
        /// Each handle decrements the shared count exactly once. The handle that brings the count
        /// to zero disposes the underlying channel lock.
        /// </summary>
        private class MigrationLock : IMigrationLock
        {
            /// <summary>
            /// Reads the shared field, so all handles report the same token.
            /// </summary>
            public string LockToken => _currentChannelLock.LockToken;

            private bool _disposed;


            public void Dispose()
            {
                // Blocks on DisposeAsync via the thread pool, for use in using statements that are
                // not async.
                AsyncDeadlockPrevention(async () => await DisposeAsync().ConfigureAwait(false));
            }


            public async ValueTask DisposeAsync()
            {
                lock (_lock)
                {
                    // A repeated dispose returns early, so the count is never decremented twice by
                    // one handle.
                    if (_disposed)
                    {
                        return;
                    }

                    _disposed = true;

                    // Example: two handles give a count of 2. The first dispose lowers it to 1 and
                    // returns; the second lowers it to 0 and releases the lock.
                    if (--_channelLockCount > 0)
                    {
                        return;
                    }
                }

                // The release happens outside the lock statement because C# does not allow await
                // inside lock.
                try
                {
                    await _currentChannelLock.DisposeAsync().ConfigureAwait(false);
                }
                finally
                {
                    // The field is cleared even if disposal throws, so the next GetOrOpenLock
                    // opens a fresh lock.
                    _currentChannelLock = null;
                }
            }
        }


        /// <summary>
        /// The first caller opens the lock and fixes its category; callers with the same category
        /// join it. For example, "A" opens it with count 1 and a second "A" raises the count to 2.
        /// "B" throws until both "A" handles are disposed.
        /// </summary>
        public static IMigrationLock GetOrOpenLock(string category)
        {
            lock (_lock)
            {
                if (_currentChannelLock == null)
                {
                    // Blocks on LockChannelAsync while _lock is held. OpenLock's own lock(_lock)
                    // re-enters the same monitor on this thread.
                    OpenLock();
                    _channelLockAllowedCategory = category;
                }
                else if (_channelLockAllowedCategory != category)
                {
                    throw new Exception("Es läuft bereits ein Vorgang im neuen Lohnabzug, bitte versuchen Sie es später erneut");
                }

                // Incremented only after the lock is open or the category has matched, so a
                // rejected caller never changes the count.
                _channelLockCount += 1;

                return new MigrationLock();
            }
        }


        /// <summary>
        /// These exception types are private. Outside code tells them apart only through
        /// GetCommunicationErrorText.
        /// </summary>
        private class NoCommunicatorException : Exception
        {
            public NoCommunicatorException()
                : base("Es konnte kein Kommunikationskanal aufgebaut werden")
            {
            }
        }


        private class ErrorResponseException : Exception
        {
            public ErrorResponseException(ErrorResponse errorResponse)
                : base($"Das neue Lohnabzug hat einen Fehler zurückgemeldet:\n\n{errorResponse.Message} ({errorResponse.Code})")
            {
            }
        }


        private class InvalidResponseException : Exception
        {
            public InvalidResponseException(string expectedElementName)
                : base($"Das neue Lohnabzug hat eine ungültige Antwort gesendet, bitte wenden Sie sich an den Kundendienst.\n\nEs wurde ein Element \"{expectedElementName}\" erwartet.")
            {
            }
        }


        public static LegacyCommunicator GetMigratedCommunicator()
        {
            if (!TryGetMigratedCommunicator(out var communicator))
            {
                throw new NoCommunicatorException();
            }

            return communicator;
        }


        /// <summary>
        /// A missing communicator gets a short installation hint. Any other exception gets a
        /// general message that embeds the exception's full ToString output.
        /// </summary>
        public static string GetCommunicationErrorText(Exception exception)
        {
            if (exception is NoCommunicatorException)
            {
                return "Ein Verbindungsaufbau zum neuen Lohnabzug ist derzeit nicht möglich. Bitte stellen Sie sicher, dass dieses installiert und gestartet wurde.";
            }

            return "Bei der Kommunikation mit dem neuen Lohnabzug ist ein Fehler aufgetreten. " +
                   $"Bitte stellen Sie sicher, dass dieses installiert und gestartet wurde.\n\nGenaue Fehlerinformationen: {exception}";
        }


        /// <summary>
        /// A response with a null Error passes silently.
        /// </summary>
        public static void EnsureNoError(Response response)
        {
            if (response.Error != null)
            {
                throw new ErrorResponseException(response.Error);
            }
        }


        /// <summary>
        /// Resolves the bundled program-management executable via DOffice.FindPathFor and throws if
        /// it cannot be found.
        /// </summary>
        private static string GetEmbeddedVerctlPath()
        {
            var path = DOffice.FindPathFor("quanedex-verctl.exe");
            if (path == null)
            {
                throw new Exception("Eingebettete Programmverwaltung nicht gefunden. Bitte reparieren Sie die Installation.");
            }

            return path;
        }


        /// <summary>
        /// Works in a fixed order: accept the required legal agreements, update installed
        /// components, then install the missing ones. The connector is created lazily, so if none
        /// of the three steps applies, no connection or elevation happens. statusCallback receives
        /// a progress value, null for a step heading, and a text.
        /// </summary>
        public static async Task InstallNewLohnabzugAsync(InstallationStatus installationStatus, Action<int?, string> statusCallback, bool alwaysInstallServer, CancellationToken ct)
        {
            // Example: progress 40 with a null description yields the default text followed by "
            // (40 %)". With a null progress, the text is returned unchanged.
            string statusText(int? progress, string text)
            {
                text ??= "Das neue Lohnabzug wird installiert...";
                if (progress != null)
                {
                    text = $"{text} ({progress} %)";
                }

                return text;
            }

            string embeddedVerctlPath = GetEmbeddedVerctlPath();

            var appsToInstall = new List<CommonApplication>();

            // The server is installed when forced, or when the system database is local or served
            // by a local server.
            bool installServer = alwaysInstallServer || DConfiguration.SysDbType == DDatabaseType.LocalDatabase || DConfiguration.SysDbType == DDatabaseType.DatabaseOverLocalServer;
            if (installationStatus.ApplicationManagementPath == null)
            {
                appsToInstall.Add(CommonApplications.ApplicationManagementWin);
            }

            if (installationStatus.WpfClientPath == null)
            {
                appsToInstall.Add(CommonApplications.NextClient);
            }

            if (installServer && installationStatus.ServerPath == null)
            {
                appsToInstall.Add(CommonApplications.NextServer);
            }

            var verctlFinder = new VerctlFinder(embeddedVerctlPath);

            Func<Task<VerctlConnector>> connectorFactory;
            // An admin process starts the connector directly; otherwise ElevateAsync is used,
            // which may show an elevation prompt.
            if (DSystem.IsRunAsAdmin())
            {
                connectorFactory = () => VerctlConnector.StartAsync(RequestOriginType.Client, PlatformDependent.Get().GetDataDirectory(), useConsoleApp: false, verctlFinder);
            }
            else
            {
                connectorFactory = () => VerctlConnector.ElevateAsync(RequestOriginType.Client, PlatformDependent.Get().GetDataDirectory(), useConsoleApp: false, suppressElevateMessage: false, verctlFinder);
            }

            var connector = new LazyConnector(connectorFactory);

            // Disposing the connector disposes it only if it was actually created successfully.
            using (connector)
            {
                // The "is true" comparison treats a null list the same as an empty one.
                if (installationStatus.RequiredLegalAgreements?.Any() is true)
                {
                    statusCallback(default, "AGB werden akzeptiert");
                    await (await connector.GetInterfaceAsync().ConfigureAwait(false)).RequestAsync(new AcceptLegalAgreementRequestType
                    {
                        LegalAgreements = installationStatus.RequiredLegalAgreements.Cast<LegalAgreementType>().ToList()
                    }, default).ConfigureAwait(false);
                }

                // A component is added to the update only when it has both a path and an update
                // version. A version without a path adds nothing.
                if (installationStatus.ServerUpdateVersion != null || installationStatus.WpfClientUpdateVersion != null)
                {
                    statusCallback(default, "Update wird durchgeführt");
                    var iface = await connector.GetInterfaceAsync().ConfigureAwait(false);
                    var updateRequestTargets = new List<UpdateRequestTargetType>();

                    if (installationStatus.WpfClientPath != null && installationStatus.WpfClientUpdateVersion != null)
                    {
                        updateRequestTargets.Add(new UpdateRequestTargetType(installationStatus.WpfClientPath, UpdateOperationType.Update, installationStatus.WpfClientUpdateVersion));
                    }

                    if (installationStatus.ServerPath != null && installationStatus.ServerUpdateVersion != null)
                    {
                        updateRequestTargets.Add(new UpdateRequestTargetType(installationStatus.ServerPath, UpdateOperationType.Update, installationStatus.ServerUpdateVersion));
                    }

                    var updateTask = iface.RequestAsync(new UpdateRequestType(updateRequestTargets), default);
                    await UpdateProgressAsync(updateTask).ConfigureAwait(false);
                }

                if (appsToInstall.Count > 0)
                {
                    statusCallback(default, "Installation wird durchgeführt");
                    var iface = await connector.GetInterfaceAsync().ConfigureAwait(false);
                    
                    var installTask = iface.RequestAsync(new InstallRequestType(appsToInstall.Select(CreateInstallRequestTarget).ToList()), default);
                    await UpdateProgressAsync(installTask).ConfigureAwait(false);
                }
            }

            // Throttles progress reports to at most one per second. Changes within the first
            // second after the task starts, or within a second of the last report, are dropped.
            async Task UpdateProgressAsync(IpcTask task)
            {
                var lastUpdateSw = new Stopwatch();
                lastUpdateSw.Start();

                task.PropertyChanged += (_, __) =>
                {
                    if (lastUpdateSw.ElapsedMilliseconds < 1000)
                    {
                        return;
                    }

                    statusCallback(task.Status?.Progress, statusText(task.Status?.Progress, task.Status?.Description));
                    lastUpdateSw.Restart();
                };

                // Completes when the IPC task completes and propagates its failure to the
                // installer.
                await task.AsTask().ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Copies the feed URLs and authorities into new lists. The third argument is passed as
        /// null.
        /// </summary>
        private static InstallRequestTargetType CreateInstallRequestTarget(CommonApplication application)
        {
            return new InstallRequestTargetType(application.Name, CommonApplications.GetInstallPath(application), null, application.FeedUrls.ToList(), application.Authorities.ToList());
        }


        /// <summary>
        /// First tries the connector with the finder disabled. If that reports that the data
        /// directory belongs to another user, it retries once using the embedded executable found
        /// by GetEmbeddedVerctlPath.
        /// </summary>
        public static async Task<InstallationStatus> DetermineInstallationStatusAsync(CancellationToken ct)
        {
            try
            {
                using (var connector = await VerctlConnector.StartAsync(RequestOriginType.Client, PlatformDependent.Get().GetDataDirectory(), useConsoleApp: false, new VerctlFinder(useFinder: false)).ConfigureAwait(false))
                {
                    return await DetermineInstallationStatusCoreAsync(connector).ConfigureAwait(false);
                }
            }
            catch (ApplicationManagementException ex) when (ex.Code == ErrorCode.DataDirectoryBelongsToOtherUser) // bypass bug in Avecto 5.x, in this case there being a check with the embedded verctl
            {
                using (var connector = await VerctlConnector.StartAsync(RequestOriginType.Client, PlatformDependent.Get().GetDataDirectory(), useConsoleApp: false, new VerctlFinder(GetEmbeddedVerctlPath())).ConfigureAwait(false))
                {
                    return await DetermineInstallationStatusCoreAsync(connector).ConfigureAwait(false);
                }
            }
        }


        /// <summary>
        /// Only an admin process lists the installed applications. Otherwise all paths stay null,
        /// so the components count as not installed. The update check then attaches an install
        /// target for every component without a path.
        /// </summary>
        private static async Task<InstallationStatus> DetermineInstallationStatusCoreAsync(VerctlConnector connector)
        {
            var iface = connector.GetInterface();

            string wpfClientPath;
            string serverPath;
            string applicationManagementPath;

            if (DSystem.IsRunAsAdmin())
            {
                var response = await iface.RequestAsync(new ListApplicationsRequestType(), default).ConfigureAwait(false);
                // Matches on the application identifiers, taking the first entry of each.
                wpfClientPath = response.Applications?.Where(x => x.Application == "next-wpf").FirstOrDefault()?.TargetPath;
                serverPath = response.Applications?.Where(x => x.Application == "next-server").FirstOrDefault()?.TargetPath;
                applicationManagementPath = response.Applications?.Where(x => x.Application == "application-management-win").FirstOrDefault()?.TargetPath;
            }
            else
            {
                wpfClientPath = null;
                serverPath = null;
                applicationManagementPath = null;
            }

            var checkForUpdatesRequest = new CheckForUpdatesRequestType(new List<CheckForUpdatesRequestTargetType>
            {
                new CheckForUpdatesRequestTargetType
                {
                    Application = "next-wpf",
                    Install = wpfClientPath == null ? CreateInstallRequestTarget(CommonApplications.NextClient) : null,
                },
                new CheckForUpdatesRequestTargetType
                {
                    Application = "next-server",
                    Install = serverPath == null ? CreateInstallRequestTarget(CommonApplications.NextServer) : null,
                }
            });

            var updatesResponse = await iface.RequestAsync(checkForUpdatesRequest, default).ConfigureAwait(false);
            var clientCheckForUpdatesResponse = updatesResponse.Target.FirstOrDefault(x => x.Application == "next-wpf");
            var serverCheckForUpdatesResponse = updatesResponse.Target.FirstOrDefault(x => x.Application == "next-server");
            // An update version is kept only for installed components, and it is the last entry of
            // the returned update list. For example, if the client is missing, its version stays
            // null even when updates are listed.
            var clientUpdateVersion = wpfClientPath == null ? null : clientCheckForUpdatesResponse?.Updates?.LastOrDefault()?.Version;
            var serverUpdateVersion = serverPath == null ? null : serverCheckForUpdatesResponse?.Updates?.LastOrDefault()?.Version;

            return new InstallationStatus
            {
                WpfClientPath = wpfClientPath,
                ServerPath = serverPath,
                ApplicationManagementPath = applicationManagementPath,
                WpfClientUpdateVersion = clientUpdateVersion,
                ServerUpdateVersion = serverUpdateVersion,
                RequiredLegalAgreements = updatesResponse.RequiredLegalAgreements,
            };
        }


        /// <summary>
        /// Disposes any previous channel lock before replacing it, then blocks until the new lock
        /// is acquired. It throws NoCommunicatorException if no communicator exists.
        /// </summary>
        private static void OpenLock()
        {
            lock (_lock)
            {
                _currentChannelLock?.Dispose();

                _currentChannelLock =
                    AsyncDeadlockPrevention(() => GetMigratedCommunicator().LockChannelAsync(DatabaseToken, LockTimeoutSeconds));
            }
        }


        /// <summary>
        /// Runs the async function on the thread pool and blocks the caller until it finishes.
        /// GetAwaiter().GetResult() rethrows the original exception rather than an
        /// AggregateException.
        /// </summary>
        private static T AsyncDeadlockPrevention<T>(Func<Task<T>> asyncFunc)
        {
            return Task.Run(async () =>
            {
                return await asyncFunc().ConfigureAwait(false);
            }).ConfigureAwait(false).GetAwaiter().GetResult();
        }


        /// <summary>
        /// Adapts a Task without a result to the generic version by returning null.
        /// </summary>
        private static void AsyncDeadlockPrevention(Func<Task> asyncFunc)
        {
            AsyncDeadlockPrevention<object>(async () =>
            {
                await asyncFunc().ConfigureAwait(false);
                return null;
            });
        }


        /// <summary>
        /// Defers creating the connector until the first GetConnectorAsync call. Lazy's default
        /// thread-safe mode ensures the factory runs at most once, and every caller shares that one
        /// task.
        /// </summary>
        private class LazyConnector : IDisposable
        {
            private readonly Lazy<Task<VerctlConnector>> _lazyTask;


            public LazyConnector(Func<Task<VerctlConnector>> ctor)
            {
                _lazyTask = new Lazy<Task<VerctlConnector>>(ctor);
            }


            public Task<VerctlConnector> GetConnectorAsync()
            {
                return _lazyTask.Value;
            }


            public async Task<IIpcInterface> GetInterfaceAsync()
            {
                return (await GetConnectorAsync().ConfigureAwait(false)).GetInterface();
            }

            public void Dispose()
            {
                // Only a connector whose creation ran to completion is disposed. A factory that
                // was never called, or whose task faulted, leaves nothing to dispose.
                if (_lazyTask.IsValueCreated && _lazyTask.Value.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    _lazyTask.Value.Result.Dispose();
                }
            }
        }
    }
}
