/*
 * Gives the Windows answers to the platform questions: super-user status from the current token's
 * Administrator role, case-insensitive path comparison, machine-wide settings read from the local
 * machine registry, and removal of per-user file associations, with a shell notification to
 * follow.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Quanedex.ApplicationManagement.Platform
{
    /// <summary>
    /// Windows: administrators are super users, paths ignore case, the global settings are values
    /// under HKLM\SOFTWARE\Quanedex\ApplicationManagement and associations live in the registry.
    /// </summary>
    public class WindowsPlatform : PlatformDependent
    {
        const string ConfigurationKey = @"SOFTWARE\Quanedex\ApplicationManagement";

        public override bool IsWindows => true;

        public override bool GetIsSuperUser()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public override IFileSystemHelper GetFileSystemHelper() => new FileSystemHelper(StringComparison.OrdinalIgnoreCase);

        public override string? GetGlobalConfigurationValue(string key)
        {
            // A missing key makes OpenSubKey return null, so the ?. yields null, and a value that
            // is not a string, such as a DWORD, also yields null through the as cast.
            using var regKey = Registry.LocalMachine.OpenSubKey(ConfigurationKey);
            return regKey?.GetValue(key) as string;
        }

        public override ILauncherHelper? GetLauncherHelper() => new ShellLauncherHelper();

        public override void RemoveFileAssociation(string extension, string progId)
        {
            using (var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                if (classes == null)
                    return;
                using (var extKey = classes.OpenSubKey(extension))
                {
                    // The extension key is deleted only while its default value still names this
                    // ProgId, so an extension that another program has since claimed keeps its
                    // association.
                    if (extKey != null && string.Equals(extKey.GetValue(null) as string, progId, StringComparison.OrdinalIgnoreCase))
                        classes.DeleteSubKeyTree(extension, false);
                }
                // The ProgId's own key goes in every case, and the false argument keeps a missing
                // key from throwing.
                classes.DeleteSubKeyTree(progId, false);
            }
        }

        class ShellLauncherHelper : ILauncherHelper
        {
            const int SHCNE_ASSOCCHANGED = 0x08000000;
            const int SHCNF_IDLIST = 0;

            [DllImport("shell32.dll")]
            static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

            public void NotifyOperatingSystem()
            {
                // With null items, SHCNE_ASSOCCHANGED asks the shell to reload associations and
                // their icons.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}
