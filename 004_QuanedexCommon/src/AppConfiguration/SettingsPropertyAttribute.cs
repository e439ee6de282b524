using System;

namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// Describes the default of a settings property: a fixed value or the name of the static
    /// property that computes it. A hidden property is not offered for editing or import.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingsPropertyAttribute : Attribute
    {
        public SettingsPropertyAttribute()
        {
        }

        public SettingsPropertyAttribute(bool hidden)
        {
            Hidden = hidden;
        }

        public bool Hidden { get; }

        public object? DefaultValue { get; set; }

        public string? DefaultValuePropertyName { get; set; }

        public bool Internal { get; set; }
    }
}
