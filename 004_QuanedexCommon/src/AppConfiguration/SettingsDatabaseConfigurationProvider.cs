/*
 * Flattens the entries of a settings store into the key/value data of a configuration provider and
 * keeps that data current. Load, TryGet and GetChildKeys each call Refresh first. Refresh rebuilds
 * Data only when the factory returns a different store object from the one last read, or when that
 * store's Version has changed. Scalars become one invariant-culture string, while objects and
 * arrays are turned into JSON and split into child keys joined by the configuration delimiter.
 * Only a SettingsFileDatabase is read; for any other store the data stays as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// Shows the entries of a settings store as configuration values under
    /// <see cref="SettingsUtilities.GetConfigPath"/>, read again whenever the store has changed, so
    /// that a value written to the store is read back through the configuration.
    /// </summary>
    public sealed class SettingsDatabaseConfigurationProvider : ConfigurationProvider, IConfigurationSource
    {
        /// <summary>
        /// The store is fetched through the factory on every refresh, so a store returned later is
        /// picked up. _loadedFrom and _loadedVersion record which store and which Version the
        /// current Data was built from.
        /// </summary>
        private readonly Func<ISettingsDatabase> _database;
        private SettingsFileDatabase? _loadedFrom;
        private int _loadedVersion;

        public SettingsDatabaseConfigurationProvider(Func<ISettingsDatabase> database)
        {
            _database = database;
        }

        /// <summary>
        /// The provider is its own source, so the builder uses this very instance with its cached
        /// data.
        /// </summary>
        public IConfigurationProvider Build(IConfigurationBuilder builder) => this;

        public override void Load()
        {
            Refresh();
        }

        public override bool TryGet(string key, out string? value)
        {
            Refresh();
            return base.TryGet(key, out value);
        }

        public override IEnumerable<string> GetChildKeys(IEnumerable<string> earlierKeys, string? parentPath)
        {
            Refresh();
            return base.GetChildKeys(earlierKeys, parentPath);
        }

        private void Refresh()
        {
            if (_database() is not SettingsFileDatabase database)
                return;
            // The lock keeps two readers from rebuilding at once, and from pairing the version of
            // one rebuild with the data of another.
            lock (this)
            {
                var version = database.Version;
                if (ReferenceEquals(database, _loadedFrom) && version == _loadedVersion)
                    return;
                // Keys compare ignoring case, so "App:X" and "app:x" find the same value.
                var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                foreach (var setting in database.GetAll())
                    Add(data, SettingsUtilities.GetConfigPath(setting.Path, setting.Key), setting.Value);
                // Data is assigned only after the new dictionary is complete.
                Data = data;
                _loadedFrom = database;
                _loadedVersion = version;
            }
        }

        /// <summary>
        /// Case order matters here. Enum and DateTime are IFormattable too, so their own cases come
        /// first: an enum gives its name, and a DateTime gives round-trip "o" text. A double 3.5
        /// gives "3.5" in any culture. A null value adds no key, so it reads as missing.
        /// </summary>
        private static void Add(IDictionary<string, string?> data, string key, object? value)
        {
            switch (value)
            {
                case null:
                    return;
                case string s:
                    data[key] = s;
                    return;
                case Enum e:
                    data[key] = e.ToString();
                    return;
                case DateTime d:
                    data[key] = d.ToString("o", CultureInfo.InvariantCulture);
                    return;
                case IFormattable f:
                    data[key] = f.ToString(null, CultureInfo.InvariantCulture);
                    return;
                case bool or char or Guid:
                    data[key] = value.ToString();
                    return;
                // A JsonElement, which Decode yields for entries without a type name, is flattened
                // directly.
                case JsonElement element:
                    Add(data, key, element);
                    return;
                default:
                    // Any other object is serialized with enum names and then flattened. For
                    // example, a list ["a","b"] under "app:X" gives "app:X:0"="a" and
                    // "app:X:1"="b".
                    Add(data, key, JsonSerializer.SerializeToElement(value, value.GetType(), SettingsUtilities.JsonSerializerOptions));
                    return;
            }
        }

        /// <summary>
        /// Null and Undefined elements add no key.
        /// </summary>
        private static void Add(IDictionary<string, string?> data, string key, JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                        Add(data, key + ConfigurationPath.KeyDelimiter + property.Name, property.Value);
                    break;
                case JsonValueKind.Array:
                    var index = 0;
                    foreach (var item in element.EnumerateArray())
                        Add(data, key + ConfigurationPath.KeyDelimiter + index++.ToString(CultureInfo.InvariantCulture), item);
                    break;
                case JsonValueKind.String:
                    data[key] = element.GetString();
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // Gives "True" or "False", as bool.ToString writes them.
                    data[key] = element.GetBoolean().ToString();
                    break;
                case JsonValueKind.Number:
                    // A number keeps its raw JSON text, so 1e3 stays "1e3".
                    data[key] = element.GetRawText();
                    break;
            }
        }
    }
}
