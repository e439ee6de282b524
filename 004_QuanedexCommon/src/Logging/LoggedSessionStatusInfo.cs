namespace Quanedex.Common.Logging
{
    using System;

    /// <summary>
    /// Represents a session's status and includes when it occured.
    /// </summary>
    public class LoggedSessionStatusInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoggedSessionStatusInfo"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="stackTrace">The stack trace including the generation of the status.</param>
        /// <param name="timestamp">The date and time of the status change.</param>
        /// <seealso cref="StackTrace"/>
        public LoggedSessionStatusInfo(LoggedSessionStatus status, string stackTrace, DateTime timestamp)
        {
            // All three values are fixed here, so a history entry never changes after it is added.
            Status = status;
            // This can be an empty string when no NHibernate frame was on the stack.
            StackTrace = stackTrace;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        public LoggedSessionStatus Status { get; }

        /// <summary>
        /// Gets the date and time of the status change.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Gets the stack trace including the generation of the status.
        /// </summary>
        public string StackTrace { get; }
    }
}
