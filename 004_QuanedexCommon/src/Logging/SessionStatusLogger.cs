/*
 * Forwards NHibernate log events to an NLog logger and uses Debug-level messages to track each
 * session's lifecycle in a shared static table. Log formats the message, ProcessMessage extracts
 * the session id tag, and ProcessSessionMessage maps known message prefixes to status changes
 * applied under a lock on that session's LoggedSessionInfo. Dump takes the same locks to print
 * every session's status history with stack traces, ordered by creation time.
 */
namespace Quanedex.Common.Logging
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    using NHibernate;

    using NLog;

    /// <summary>
    /// An NHibernate logger that performs logging via a specified NLog logger.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This logger will record all <see cref="ISession"/> instances and provide their current and previous states.
    /// </para>
    /// </remarks>
    public class SessionStatusLogger : INHibernateLogger
    {
        /// <summary>
        /// Matches a "[session-id=&lt;guid&gt;]" tag anywhere in the message and captures the text
        /// after it. The id group admits only hex digits and dashes, and Guid.TryParse validates it
        /// afterwards.
        /// </summary>
        private static readonly Regex _regexSessionId = new Regex(
            "\\[session-id=(?<sessionId>[0-9a-fA-F-]+)\\]\\s*(?<message>.*)$",
            RegexOptions.Compiled);

        private readonly Logger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionStatusLogger"/> class.
        /// </summary>
        /// <param name="logger">The NLog logger to perform logging.</param>
        public SessionStatusLogger(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets the collection of <see cref="ISession"/> instances being tracked.
        /// </summary>
        public static ConcurrentDictionary<Guid, LoggedSessionInfo> LoggedSessions { get; } =
            new ConcurrentDictionary<Guid, LoggedSessionInfo>();

        /// <summary>
        /// Creates a debug dump of the session status log.
        /// </summary>
        /// <param name="openOnly">Dump only open sessions that have not called <see cref="ISession.Dispose()"/> yet.
        /// <see langword="true" /> to dump only open sessions; otherwise, <see langword="false" /> (default) to dump
        /// all logged sessions.</param>
        /// <returns>The dump of the session status log.</returns>
        public static string Dump(bool openOnly = false)
        {
            // Values returns a snapshot, so sessions added while dumping do not disturb the loop
            // and are left out.
            var sessions = LoggedSessions.Values.OrderBy(x => x.Created).ToList();

            var writer = new StringWriter();
            foreach (var session in sessions)
            {
                lock (session)
                {
                    // openOnly skips only sessions whose highest status is Disposed; sessions that
                    // reached DisposeCalled are still listed.
                    if (openOnly && session.Status == LoggedSessionStatus.Disposed)
                    {
                        continue;
                    }

                    var latest = session.LatestStatus;
                    writer.WriteLine($"{session.SessionId}: {latest.Status}");
                    foreach (var status in session.StatusHistory)
                    {
                        writer.WriteLine($"  {status.Status} ({status.Timestamp:HH:mm:ss.fff})");
                        // Each stack trace is split into lines so that every frame is indented
                        // under its status.
                        foreach (var frame in status.StackTrace.Split(
                            new[] { Environment.NewLine },
                            StringSplitOptions.RemoveEmptyEntries))
                        {
                            writer.WriteLine("    " + frame);
                        }
                    }
                }
            }

            return writer.ToString();
        }

        /// <inheritdoc />
        public void Log(NHibernateLogLevel logLevel, NHibernateLogValues state, Exception exception)
        {
            var logLevelNLog = GetLogLevel(logLevel);
            // Only Debug events are parsed; FormattedMessage substitutes state.Args first, so a
            // session id passed as an argument reaches the regex. The event is forwarded to NLog
            // in either case.
            if (logLevelNLog == LogLevel.Debug)
            {
                ProcessMessage(new LogEventInfo(logLevelNLog, _logger.Name, null, state.Format, state.Args)
                    .FormattedMessage);
            }

            _logger.Log(logLevelNLog, exception, state.Format, state.Args);
        }

        /// <inheritdoc />
        public bool IsEnabled(NHibernateLogLevel logLevel)
        {
            return _logger.IsEnabled(GetLogLevel(logLevel));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static LogLevel GetLogLevel(NHibernateLogLevel logLevel)
        {
            switch (logLevel)
            {
                case NHibernateLogLevel.Trace:
                    return LogLevel.Trace;

                case NHibernateLogLevel.Debug:
                    return LogLevel.Debug;

                case NHibernateLogLevel.Info:
                    return LogLevel.Info;

                case NHibernateLogLevel.Warn:
                    return LogLevel.Warn;

                case NHibernateLogLevel.Error:
                    return LogLevel.Error;

                case NHibernateLogLevel.Fatal:
                    return LogLevel.Fatal;

                case NHibernateLogLevel.None:
                    return LogLevel.Off;
            }

            // Values outside the listed cases fall back to Info.
            return LogLevel.Info;
        }

        private static void ProcessMessage(string message)
        {
            if (message == null)
            {
                return;
            }

            var match = _regexSessionId.Match(message);
            if (!match.Success)
            {
                return;
            }

            // Malformed ids are ignored rather than raising an error.
            if (!Guid.TryParse(match.Groups["sessionId"].Value, out var sessionId))
            {
                return;
            }

            var msg = match.Groups["message"].Value;

            ProcessSessionMessage(sessionId, msg);
        }

        private static void ProcessSessionMessage(Guid sessionId, string message)
        {
            // Prefixes are compared ordinally and case-sensitively; any other session message
            // leaves the table untouched.
            if (message.StartsWith("opened session", StringComparison.Ordinal))
            {
                AddNewSession(sessionId);
                return;
            }

            if (message.StartsWith("running ISession.Dispose()", StringComparison.Ordinal))
            {
                SetDisposeCalled(sessionId);
                return;
            }

            if (message.StartsWith("executing real Dispose", StringComparison.Ordinal))
            {
                SetDisposed(sessionId);
                return;
            }
        }

        private static void SetDisposed(Guid sessionId)
        {
            // GetOrAdd creates an entry when the opening message was never seen, so a session
            // first observed at disposal still appears, with Registered as its first history
            // entry.
            var loggedSession = LoggedSessions.GetOrAdd(sessionId, id => new LoggedSessionInfo(id));
            // Locks the same instance that Dump locks, so history is not read mid-update.
            lock (loggedSession)
            {
                loggedSession.SetStatus(LoggedSessionStatus.Disposed);
            }
        }

        private static void SetDisposeCalled(Guid sessionId)
        {
            var loggedSession = LoggedSessions.GetOrAdd(sessionId, id => new LoggedSessionInfo(id));
            lock (loggedSession)
            {
                loggedSession.SetStatus(LoggedSessionStatus.DisposeCalled);
            }
        }

        private static void AddNewSession(Guid sessionId)
        {
            // SetStatus always appends to the history but only raises Status when the new value
            // compares greater, so an Open arriving after DisposeCalled is recorded without
            // lowering the status.
            var loggedSession = LoggedSessions.GetOrAdd(sessionId, id => new LoggedSessionInfo(id));
            lock (loggedSession)
            {
                loggedSession.SetStatus(LoggedSessionStatus.Open);
            }
        }
    }
}
