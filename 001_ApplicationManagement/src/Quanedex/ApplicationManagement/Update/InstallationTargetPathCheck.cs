using System;
using System.IO;

namespace Quanedex.ApplicationManagement.Update
{
    public static class InstallationTargetPathCheck
    {
        /// <summary>
        /// Files the program management itself keeps in an installation folder (the managed marker),
        /// as opposed to files of the application or of the user.
        /// </summary>
        public static bool IsAllowedFileInInstallationTargetPath(string path)
        {
            return string.Equals(Path.GetFileName(path), VerctlManagedMarker.FileName, StringComparison.Ordinal);
        }
    }
}
