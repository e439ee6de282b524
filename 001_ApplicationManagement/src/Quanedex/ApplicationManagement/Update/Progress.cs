using System;
using Quanedex.ApplicationManagement.Ipc;

namespace Quanedex.ApplicationManagement.Update
{
    public class StatusAndProgress
    {
        public StatusAndProgress(string status, int? percent)
        {
            Status = status;
            Percent = percent;
        }

        public string Status { get; }

        public int? Percent { get; }
    }

    /// <summary>
    /// Passes status and progress on as a TaskStatus of one operation on one target. Plain text,
    /// such as a command's status lines, goes on as a status without a percentage.
    /// </summary>
    public class TargetedProgress : IProgress<StatusAndProgress>, IProgress<string>
    {
        readonly IProgress<TaskStatus>? _inner;
        readonly TaskStatusOperation _operation;
        readonly string _targetPath;

        public TargetedProgress(IProgress<TaskStatus>? inner, TaskStatusOperation operation, string targetPath)
        {
            _inner = inner;
            _operation = operation;
            _targetPath = targetPath;
        }

        public void Report(StatusAndProgress value)
        {
            _inner?.Report(new TaskStatus { Operation = _operation, TargetPath = _targetPath, Description = value.Status, Progress = value.Percent });
        }

        public void Report(string value)
        {
            Report(new StatusAndProgress(value, null));
        }
    }
}
