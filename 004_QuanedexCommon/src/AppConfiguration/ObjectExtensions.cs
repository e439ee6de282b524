using System;
using System.Collections;
using System.Text.Json;
using Quanedex.AppConfiguration;

namespace Quanedex.Next.LegacyCommunication
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Compares two setting values: equal objects, or values that give the same JSON, such as a
        /// stored JSON document and the dictionary or array it was written from.
        /// </summary>
        public static bool IsEqual(this object? value, object? other)
        {
            if (value is null || other is null)
                return value is null && other is null;
            if (value.Equals(other))
                return true;
            if (value is string || other is string)
                return false;
            if (value.GetType() == other.GetType() && value is not IEnumerable)
                return false;
            try
            {
                return JsonSerializer.Serialize(value, SettingsUtilities.JsonSerializerOptions) == JsonSerializer.Serialize(other, SettingsUtilities.JsonSerializerOptions);
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }
    }
}
