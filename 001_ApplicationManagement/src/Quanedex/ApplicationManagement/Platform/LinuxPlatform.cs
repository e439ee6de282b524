using System;
using System.Runtime.InteropServices;

namespace Quanedex.ApplicationManagement.Platform
{
    /// <summary>
    /// Linux: root is the super user, paths keep their case, a global setting is the environment
    /// variable DLVERCTL_ followed by its key in capitals, and shortcuts are plain .desktop files
    /// that need no notification or registered association.
    /// </summary>
    public class LinuxPlatform : PlatformDependent
    {
        [DllImport("libc")]
        static extern uint geteuid();

        public override bool IsWindows => false;

        public override bool GetIsSuperUser() => geteuid() == 0;

        public override IFileSystemHelper GetFileSystemHelper() => new FileSystemHelper(StringComparison.Ordinal);

        public override string? GetGlobalConfigurationValue(string key)
        {
            return Environment.GetEnvironmentVariable("DLVERCTL_" + key.ToUpperInvariant());
        }

        public override ILauncherHelper? GetLauncherHelper() => null;

        public override void RemoveFileAssociation(string extension, string progId)
        {
        }
    }
}
