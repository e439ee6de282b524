/*
 * Runs background jobs that are created through dependency injection, each on its own Task. A job
 * is held back while any job whose id it lists as a dependency is still in the shared job list.
 * That list is read and changed only under one lock. Adding a job and finishing one both rescan
 * the list and start whatever has become free, and finishing also wakes Dispose, which blocks
 * until the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NLog;

namespace Quanedex.Global.TaskScheduler
{
    /// <summary>
    /// A job the scheduler runs in the background.
    /// </summary>
    public interface IBackgroundJob
    {
        Task ExecuteAsync(object? argument, CancellationToken ct);
    }

    /// <summary>
    /// Runs jobs in the background, each in its own service scope, created when the job is added. A
    /// job waits while a job that it depends on (by id) is queued or running; a failing job is logged
    /// and counts as done.
    /// Disposing waits for the queued and running jobs.
    /// </summary>
    public sealed class BackgroundTaskScheduler : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IServiceProvider _services;
        private readonly object _sync = new object();
        private readonly List<Job> _jobs = new List<Job>();

        public BackgroundTaskScheduler(IServiceProvider services)
        {
            _services = services;
        }

        public void AddJob<TJob>(string id, object? argument, string[] dependsOn)
            where TJob : IBackgroundJob
        {
            // The scope and the job instance are created outside the lock; RunAsync disposes the
            // scope only after the job has run.
            var scope = _services.CreateScope();
            var instance = ActivatorUtilities.CreateInstance<TJob>(scope.ServiceProvider);
            lock (_sync)
            {
                _jobs.Add(new Job(id, scope, instance, argument, dependsOn ?? Array.Empty<string>()));
                StartReadyJobs();
            }
        }

        private void StartReadyJobs()
        {
            foreach (var job in _jobs.Where(j => j.Running == null).ToList())
            {
                // A job is held while any other listed job, queued or running, has an id it
                // depends on; an id that is not in the list holds nothing. Example: B depends on
                // A; while A is listed, B waits, and once A is removed B starts.
                if (!_jobs.Any(other => other != job && job.DependsOn.Contains(other.Id)))
                {
                    // Running is set under the lock, so later scans skip a job that has already
                    // started.
                    job.Running = Task.Run(() => RunAsync(job));
                }
            }
        }

        private async Task RunAsync(Job job)
        {
            try
            {
                using (job.Scope)
                {
                    // Jobs always get CancellationToken.None, so the scheduler gives no way to
                    // cancel them.
                    await job.Instance.ExecuteAsync(job.Argument, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Hintergrundaufgabe {0} fehlgeschlagen", job.Id);
            }
            finally
            {
                lock (_sync)
                {
                    _jobs.Remove(job);
                    StartReadyJobs();
                    // Wakes Dispose, which then checks again whether the list is empty.
                    Monitor.PulseAll(_sync);
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                while (_jobs.Count > 0)
                {
                    // Monitor.Wait releases the lock while it waits, so finishing jobs can take
                    // the lock and remove themselves.
                    Monitor.Wait(_sync);
                }
            }
        }

        private sealed class Job
        {
            public Job(string id, IServiceScope scope, IBackgroundJob instance, object? argument, string[] dependsOn)
            {
                Id = id;
                Scope = scope;
                Instance = instance;
                Argument = argument;
                DependsOn = dependsOn;
            }

            public string Id { get; }

            public IServiceScope Scope { get; }

            public IBackgroundJob Instance { get; }

            public object? Argument { get; }

            public string[] DependsOn { get; }

            public Task? Running { get; set; }
        }
    }
}
