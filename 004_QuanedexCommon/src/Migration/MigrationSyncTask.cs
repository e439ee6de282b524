using System.Threading;
using System.Threading.Tasks;
using Quanedex.Global.TaskScheduler;
using Quanedex.Next.LegacyCommunication.Models;

namespace Quanedex.Common.Migration
{
    /// <summary>
    /// The background job "MIGRATION.SYNC": asks the new payroll program to take over the data of a
    /// migrated database now, telling it whether this program is shutting down.
    /// </summary>
    public class MigrationSyncTask : IBackgroundJob
    {
        public async Task ExecuteAsync(object? argument, CancellationToken ct)
        {
            // From here on a new TriggerSyncNow queues another sync.
            DMigration.NotifySyncStarted();

            if (!DMigration.IsMigrated)
            {
                return;
            }

            await DMigration.SendRequestAsync(new Request { Sync = new SyncRequest { Shutdown = DMigration._shutdown } }).ConfigureAwait(false);
        }
    }
}
