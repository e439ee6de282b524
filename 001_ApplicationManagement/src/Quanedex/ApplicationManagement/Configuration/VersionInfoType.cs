using System.Collections.Generic;
using System.Xml.Serialization;

namespace Quanedex.ApplicationManagement.Configuration
{
    /// <summary>
    /// versionInfo.xml: what an installation put into the application's folder and onto the
    /// system, and what to run before it is taken away again.
    /// </summary>
    [XmlRoot("VersionInfo")]
    public class VersionInfoType
    {
        [XmlArrayItem("Command")]
        public List<CommandType>? BeforeUninstall { get; set; }

        [XmlArrayItem("File")]
        public List<InstalledFileType>? InstalledFiles { get; set; }

        public InstalledAdditionalItemsType? InstalledAdditionalItems { get; set; }
    }

    public class CommandType
    {
        /// <summary>
        /// Relative to the application's folder, or absolute.
        /// </summary>
        public string Path { get; set; }

        public string? Arguments { get; set; }

        public bool FailSilently { get; set; }
    }

    public class InstalledFileType
    {
        /// <summary>
        /// Relative to the application's folder.
        /// </summary>
        [XmlAttribute]
        public string Path { get; set; }
    }

    /// <summary>
    /// Shortcuts (.lnk on Windows, .desktop on Linux) and file associations an installation made.
    /// </summary>
    public class InstalledAdditionalItemsType
    {
        [XmlElement("Shortcut")]
        public List<ShortcutType>? Shortcuts { get; set; }

        [XmlElement("FileAssociation")]
        public List<FileAssociationType>? FileAssociations { get; set; }
    }

    public class ShortcutType
    {
        [XmlAttribute]
        public string Path { get; set; }
    }

    public class FileAssociationType
    {
        [XmlAttribute]
        public string Extension { get; set; }

        [XmlAttribute]
        public string ProgId { get; set; }
    }
}
