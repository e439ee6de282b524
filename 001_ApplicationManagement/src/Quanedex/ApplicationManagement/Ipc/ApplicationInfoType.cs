/*
 * Describes one installed application for reporting. The constructor fixes the name, the root
 * folder and whether the entry is the program management itself, while the icon,
 * ignored-application and metadata fields stay null until something sets them.
 */
using System.Collections.Generic;

namespace Quanedex.ApplicationManagement.Ipc
{
    /// <summary>
    /// An installed application as the program management reports it.
    /// </summary>
    public class ApplicationInfoType
    {
        public ApplicationInfoType(string application, string targetPath, bool isApplicationManagement)
        {
            Application = application;
            TargetPath = targetPath;
            IsApplicationManagement = isApplicationManagement;
        }

        public string Application { get; set; }

        public string TargetPath { get; set; }

        public bool IsApplicationManagement { get; set; }

        /// <summary>
        /// Each icon field may be null on its own, and nothing here requires the three to be set
        /// together.
        /// </summary>
        public string? IconPath { get; set; }

        public int? IconIndex { get; set; }

        public string? IconImagePath { get; set; }

        public List<string>? IgnoredRunningApplications { get; set; }

        public List<MetadataType>? Metadata { get; set; }
    }
}
