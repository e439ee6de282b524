using System;

namespace Quanedex.ApplicationManagement
{
    public enum ErrorCode
    {
        InvalidOperation,
        SuperUserRequired,
        AutoElevated,
        TargetNotFound,
        InvalidVersionInfo,
        SecurityViolation,
        DataDirectoryBelongsToOtherUser
    }

    /// <summary>
    /// An error of the program management; Code tells the caller what went wrong.
    /// </summary>
    public class ApplicationManagementException : Exception
    {
        public ApplicationManagementException(ErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public ErrorCode Code { get; }
    }
}
