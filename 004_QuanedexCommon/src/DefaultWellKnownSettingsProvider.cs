/*
 * Builds the catalogue of well-known settings once per instance, on first use. It reflects over
 * the public static properties of DConfiguration, LegacyLicenseConfiguration and
 * ProxyConfiguration and adds the entries of ProxyConfiguration.LegacyPropertyMapping. Each
 * property becomes a WellKnownSettingItem with its SettingsPath and SettingsProperty attributes, a
 * read-only flag and a default. The items are kept three ways: a list sorted by name, a
 * case-insensitive dictionary by name and a case-insensitive lookup by full path. Every public
 * query first calls InitializeWellKnownSettings, so callers need no setup step.
 */
using Quanedex.AppConfiguration;
using Quanedex.Communication;
using Quanedex.LicenseInformation;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace Quanedex.Common
{
    public class DefaultWellKnownSettingsProvider : IWellKnownSettingsProvider
    {
        public static DefaultWellKnownSettingsProvider Instance { get; } = new DefaultWellKnownSettingsProvider();

        /// <summary>
        /// Public static properties only; GetProperty with these flags matches the name regardless
        /// of case.
        /// </summary>
        private const BindingFlags WellKnownPropertyBindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.SetProperty | BindingFlags.IgnoreCase;

        /// <summary>
        /// These three fields are filled together by InitializeWellKnownSettings and read by the
        /// queries only after it has run.
        /// </summary>
        private List<WellKnownSettingItem> _settings;
        private Dictionary<string, WellKnownSettingItem> _settingsByName;
        private ILookup<string, WellKnownSettingItem> _settingsByFullPath;

        public IReadOnlyCollection<WellKnownSettingItem> GetWellKnownSettings()
        {
            InitializeWellKnownSettings();
            return _settings;
        }

        public bool TryGetWellKnownSetting(string name, [NotNullWhen(true)] out WellKnownSettingItem settingItem)
        {
            InitializeWellKnownSettings();
            // The name match ignores case.
            return _settingsByName.TryGetValue(name, out settingItem);
        }

        public bool TryGetWellKnownSetting(string path, string key, [NotNullWhen(true)] out WellKnownSettingItem settingItem)
        {
            InitializeWellKnownSettings();
            var fullPath = SettingsUtilities.GetFullPath(path, key);
            // A lookup yields an empty sequence for an unknown path, so FirstOrDefault gives null
            // rather than throwing. When several settings share a path, the first in name order
            // wins.
            var result = _settingsByFullPath[fullPath].FirstOrDefault();

            if (result != null)
            {
                settingItem = result;
                return true;
            }
            else
            {
                settingItem = null;
                return false;
            }
        }

        /// <summary>
        /// IsReadOnly is true when the property has no public setter. Without the attribute,
        /// DefaultInfo and DefaultValue stay null.
        /// </summary>
        private static WellKnownSettingItem CreateItem(string name, PropertyInfo info)
        {
            var settingsDbInfo = info.GetCustomAttribute<SettingsPathAttribute>();
            var settingsAttribute = info.GetCustomAttribute<SettingsPropertyAttribute>();

            return new WellKnownSettingItem(name, info)
            {
                SettingsDbInfo = settingsDbInfo,
                IsReadOnly = info.GetSetMethod() == null,
                SettingsPropertyInfo = settingsAttribute,
                DefaultInfo = GetDefaultPropertyInfo(settingsAttribute),
                DefaultValue = settingsAttribute?.DefaultValue,
            };
        }

        /// <summary>
        /// Resolves DefaultValuePropertyName to a public static property of DConfiguration,
        /// ignoring case. It returns null for a missing attribute, an empty name or no matching
        /// property.
        /// </summary>
        private static PropertyInfo GetDefaultPropertyInfo(SettingsPropertyAttribute settingsAttribute)
        {
            if (settingsAttribute == null)
                return null;

            var name = settingsAttribute.DefaultValuePropertyName;
            if (string.IsNullOrEmpty(name))
                return null;

#pragma warning disable CS0618 // Typ oder Element ist veraltet.
            return typeof(DConfiguration).GetProperty(name, WellKnownPropertyBindingFlags);
#pragma warning restore CS0618 // Typ oder Element ist veraltet.
        }

        [MemberNotNull(nameof(_settings), nameof(_settingsByName), nameof(_settingsByFullPath))]
        private void InitializeWellKnownSettings()
        {
            // After the first build this returns at once, so reflection runs only once per
            // instance.
            if (_settings != null && _settingsByName != null && _settingsByFullPath != null)
                return;

            // Die Kombination aus Name _und_ Setting-Definition ist bereits
            // geeignet, um darauf basierend einen Hash anzulegen.
#pragma warning disable CS0618 // Typ oder Element ist veraltet.
            var allProperties =
                FindProperties(typeof(DConfiguration)).Select(x => (key: x.Name, info: x))
                .Concat(FindProperties(typeof(LegacyLicenseConfiguration)).Where(x => x.Name == nameof(LegacyLicenseConfiguration.LastQuery)).Select(x => (key: $"License{x.Name}", info: x)))
                .Concat(FindProperties(typeof(LegacyLicenseConfiguration)).Where(x => x.Name != nameof(LegacyLicenseConfiguration.LastQuery)).Select(x => (key: x.Name, info: x)))
                .Concat(FindProperties(typeof(ProxyConfiguration)).Where(x => x.Name != nameof(ProxyConfiguration.LegacyPropertyMapping)).Select(x => (key: x.Name, info: x)))
                .Concat(ProxyConfiguration.LegacyPropertyMapping.Select(x => (key: x.Key, info: x.Value)));

            // The LastQuery property of LegacyLicenseConfiguration is keyed as LicenseLastQuery.
            // LegacyPropertyMapping itself is skipped, but its entries are added under their own
            // keys.
            _settings = allProperties.Select(x => CreateItem(x.key, x.info)).OrderBy(x => x.Name).ToList();
            // ToDictionary throws if two items share a name regardless of case, so every key
            // gathered above must be unique.
            _settingsByName = _settings.ToDictionary(x => x.Name, x => x, StringComparer.OrdinalIgnoreCase);
            // Items with an empty full path stay out of this lookup, and one path may hold several
            // items.
            _settingsByFullPath = _settings.Select(x => (path: x.FullPath, settings: x)).Where(x => !string.IsNullOrEmpty(x.path)).ToLookup(x => x.path, x => x.settings, StringComparer.OrdinalIgnoreCase);
#pragma warning restore CS0618 // Typ oder Element ist veraltet.
        }

        private IEnumerable<PropertyInfo> FindProperties(Type type)
        {
#pragma warning disable CS0618 // Typ oder Element ist veraltet.
            return type.GetProperties(WellKnownPropertyBindingFlags);
#pragma warning restore CS0618 // Typ oder Element ist veraltet.
        }
    }
}
