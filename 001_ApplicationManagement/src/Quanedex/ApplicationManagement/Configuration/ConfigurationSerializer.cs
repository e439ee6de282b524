/*
 * Turns the three configuration documents into objects and back with XmlSerializer. Reading goes
 * through one generic helper, while writing exists only for the target list and the version
 * record, not for the application description.
 */
using System.IO;
using System.Xml.Serialization;

namespace Quanedex.ApplicationManagement.Configuration
{
    /// <summary>
    /// Reads and writes targets.xml, appInfo.xml and versionInfo.xml.
    /// </summary>
    public static class ConfigurationSerializer
    {
        public static TargetConfigurationType DeserializeTargetConfigurationType(Stream stream) => Deserialize<TargetConfigurationType>(stream);

        public static ApplicationType DeserializeApplicationType(Stream stream) => Deserialize<ApplicationType>(stream);

        public static VersionInfoType DeserializeVersionInfoType(Stream stream) => Deserialize<VersionInfoType>(stream);

        public static void Serialize(Stream stream, TargetConfigurationType configuration) => new XmlSerializer(typeof(TargetConfigurationType)).Serialize(stream, configuration);

        public static void Serialize(Stream stream, VersionInfoType versionInfo) => new XmlSerializer(typeof(VersionInfoType)).Serialize(stream, versionInfo);

        /// <summary>
        /// A new serializer is built on each call, and a document whose root element does not match
        /// the type's XmlRoot makes Deserialize throw rather than return an object.
        /// </summary>
        static T Deserialize<T>(Stream stream) => (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }
}
