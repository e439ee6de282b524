using System;

namespace Quanedex.ApplicationManagement.Ipc
{
    public enum TaskStatusOperation
    {
        Installation
    }

    /// <summary>
    /// The state of a running task: what it does, on which target, a text and a percentage.
    /// </summary>
    public class TaskStatus
    {
        public TaskStatusOperation Operation { get; set; }

        public string TargetPath { get; set; }

        public string? Description { get; set; }

        public int? Progress { get; set; }
    }

    public class ErrorType
    {
        public ErrorCode Code { get; set; }

        public string Message { get; set; }
    }

    [Flags]
    public enum ResultFlags
    {
        None = 0,
        RebootRequired = 1
    }

    /// <summary>
    /// A request flag; a negated flag switches the behaviour off.
    /// </summary>
    public class FlagType
    {
        public FlagType(string name, bool negated)
        {
            Name = name;
            Negated = negated;
        }

        public string Name { get; set; }

        public bool Negated { get; set; }
    }
}
