using System.Collections.Generic;
using System.Xml.Serialization;
using Quanedex.ApplicationManagement.Ipc;

namespace Quanedex.ApplicationManagement.Configuration
{
    /// <summary>
    /// appInfo.xml: what an application is, where its feeds are and whose signatures they carry.
    /// </summary>
    [XmlRoot("Application")]
    public class ApplicationType
    {
        public string Name { get; set; }

        public string Product { get; set; }

        [XmlArrayItem("Url")]
        public List<string> FeedUrls { get; set; } = new List<string>();

        public IconType? Icon { get; set; }

        [XmlArrayItem("Application")]
        public List<string>? IgnoredRunningApplications { get; set; }

        [XmlArrayItem("Entry")]
        public List<MetadataType>? Metadata { get; set; }

        /// <summary>
        /// DER-encoded certificates, base64 in the file.
        /// </summary>
        [XmlArrayItem("Certificate")]
        public List<byte[]> ValidAuthorities { get; set; } = new List<byte[]>();
    }

    public class IconType
    {
        public string? Path { get; set; }

        public int? Index { get; set; }

        public string? ImagePath { get; set; }
    }
}
