namespace Quanedex.Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Represents logged information for NHibernate's ISession interface.
    /// </summary>
    public class LoggedSessionInfo
    {
        /// <summary>
        /// The constructor always adds a first entry, so the list is never empty and LatestStatus
        /// can index Count - 1 without a check.
        /// </summary>
        private readonly List<LoggedSessionStatusInfo> _statusHistory;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggedSessionInfo"/> class.
        /// </summary>
        /// <param name="sessionId">The session's id.</param>
        public LoggedSessionInfo(Guid sessionId)
        {
            // One timestamp is shared by LastChange and the first history entry. Created comes
            // from its own initializer, which runs before this body, so it can differ slightly.
            var now = DateTime.Now;
            LastChange = now;
            SessionId = sessionId;
            Status = LoggedSessionStatus.Registered;
            _statusHistory = new List<LoggedSessionStatusInfo>
            {
                new LoggedSessionStatusInfo(LoggedSessionStatus.Registered, GetStackTrace(), now)
            };
        }

        /// <summary>
        /// Gets the session's id.
        /// </summary>
        public Guid SessionId { get; }

        /// <summary>
        /// Gets the <see cref="DateTime"/> that indicates when the <see cref="LoggedSessionInfo"/> was created.
        /// </summary>
        public DateTime Created { get; } = DateTime.Now;

        /// <summary>
        /// Gets the status history, from oldest to newest.
        /// </summary>
        public IReadOnlyList<LoggedSessionStatusInfo> StatusHistory => _statusHistory;

        /// <summary>
        /// Gets the session's status history entry with the most recent timestamp.
        /// </summary>
        public LoggedSessionStatusInfo LatestStatus => _statusHistory[_statusHistory.Count - 1];

        /// <summary>
        /// Gets when the status was last changed.
        /// </summary>
        public DateTime LastChange { get; private set; }

        /// <summary>
        /// Gets the most recent status (or end status in case of 'Disposed').
        /// </summary>
        /// <seealso cref="LoggedSessionStatusInfo.StackTrace"/>
        public LoggedSessionStatus Status { get; private set; }

        internal void SetStatus(LoggedSessionStatus status)
        {
            SetStatus(status, DateTime.Now);
        }

        /// <summary>
        /// Keeps only the frames from the first NHibernate frame down to the bottom of the stack.
        /// For example, with 10 frames and NHibernate first at index 4, the first 4 are skipped. If
        /// no NHibernate frame is found, every frame is skipped and the trace is empty.
        /// </summary>
        private static string GetStackTrace()
        {
            var st = new StackTrace(true);
            var stackFrames = GetStackFrames(st).ToList();
            return new StackTrace(st.FrameCount - stackFrames.Count, true).ToString();
        }

        private static IEnumerable<StackFrame> GetStackFrames(StackTrace stackTrace)
        {
            return Enumerable
                .Range(0, stackTrace.FrameCount)
                .Select(stackTrace.GetFrame)
                .Where(x => x != null)
                .SkipWhile(x => x.GetMethod()?.DeclaringType?.FullName?.StartsWith("NHibernate") != true);
        }

        private void SetStatus(LoggedSessionStatus status, DateTime timestamp)
        {
            // Status and LastChange only move to a higher enum value. Equal or lower statuses are
            // still added to the history below.
            if (status > Status)
            {
                Status = status;
                LastChange = timestamp;
            }

            _statusHistory.Add(new LoggedSessionStatusInfo(status, GetStackTrace(), timestamp));
        }
    }
}
