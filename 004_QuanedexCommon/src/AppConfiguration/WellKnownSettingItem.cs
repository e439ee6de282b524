using System;
using System.Reflection;

namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// A setting known by a property of the configuration classes.
    /// </summary>
    public class WellKnownSettingItem
    {
        public WellKnownSettingItem(string name, PropertyInfo info)
        {
            Name = name;
            Info = info;
        }

        public string Name { get; }

        public PropertyInfo Info { get; }

        public Type PropertyType => Info.PropertyType;

        /// <summary>
        /// "path|key" of the store entry, or null for a property without a store entry.
        /// </summary>
        public string? FullPath => SettingsDbInfo is { } x ? SettingsUtilities.GetFullPath(x.Path, x.Key) : null;

        public SettingsPathAttribute? SettingsDbInfo { get; init; }

        public bool IsReadOnly { get; init; }

        public SettingsPropertyAttribute? SettingsPropertyInfo { get; init; }

        public PropertyInfo? DefaultInfo { get; init; }

        public object? DefaultValue { get; init; }
    }
}
