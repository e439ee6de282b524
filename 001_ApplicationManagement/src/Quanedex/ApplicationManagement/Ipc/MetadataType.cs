/*
 * Defines key-value metadata entries, written as XML attributes, and a filter that compares one
 * entry's value with an operator. A null Value is allowed in both.
 */
using System.Xml.Serialization;

namespace Quanedex.ApplicationManagement.Ipc
{
    public class MetadataType
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string? Value { get; set; }
    }

    public enum ValueFilterOperatorType
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Contains
    }

    /// <summary>
    /// Key names the metadata entry the filter looks at, and Operator says how its Value is
    /// compared.
    /// </summary>
    public class ValueFilterType
    {
        public string Key { get; set; }

        public string? Value { get; set; }

        public ValueFilterOperatorType Operator { get; set; }
    }
}
