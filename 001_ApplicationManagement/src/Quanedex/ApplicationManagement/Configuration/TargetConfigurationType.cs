using System.Collections.Generic;
using System.Xml.Serialization;

namespace Quanedex.ApplicationManagement.Configuration
{
    /// <summary>
    /// targets.xml: the root folders of the applications the program management looks after.
    /// </summary>
    [XmlRoot("TargetConfiguration")]
    public class TargetConfigurationType
    {
        [XmlElement("Target")]
        public List<TargetType>? Targets { get; set; }
    }

    public class TargetType
    {
        public TargetType()
        {
        }

        public TargetType(string path)
        {
            Path = path;
        }

        [XmlAttribute]
        public string Path { get; set; }
    }
}
