using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Quanedex.LegacyConfiguration;

namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// The two settings stores: the global one in the settings folder (configuration key
    /// System:SettingsDbDir, else <see cref="IDefaultPaths.GlobalSettingsDbDirectory"/>) and the
    /// user's one in <see cref="SettingsConfiguration.UserSettingsDirectory"/>.
    /// </summary>
    public static class LegacySettings
    {
        public const string SettingsDbDirKey = "System:SettingsDbDir";

        private static readonly ConcurrentDictionary<string, SettingsFileDatabase> _databases = new ConcurrentDictionary<string, SettingsFileDatabase>(StringComparer.OrdinalIgnoreCase);
        private static string? _globalDirectory;

        public static ISettingsDatabase Global => Open(_globalDirectory ?? DefaultPaths.Instance.GlobalSettingsDbDirectory.FullName);

        public static ISettingsDatabase User => Open(SettingsConfiguration.UserSettingsDirectory);

        /// <summary>
        /// Takes the folder of the global store from the configuration. The stores' own entries
        /// are not asked, since they cannot name the folder they are read from.
        /// </summary>
        public static void ApplyConfiguration(IConfigurationRoot configuration)
        {
            string? directory = null;
            foreach (var provider in configuration.Providers.Where(x => x is not SettingsDatabaseConfigurationProvider))
            {
                if (provider.TryGet(SettingsDbDirKey, out var value) && !string.IsNullOrEmpty(value))
                    directory = value;
            }
            _globalDirectory = string.IsNullOrEmpty(directory) ? null : Environment.ExpandEnvironmentVariables(directory);
        }

        /// <summary>
        /// Adds both stores to a configuration, the user's after the global one. Sources added
        /// later, such as config.json, lie over them.
        /// </summary>
        public static IConfigurationBuilder AddLegacySettings(this IConfigurationBuilder builder)
        {
            return builder.Add(new SettingsDatabaseConfigurationProvider(() => Global))
                          .Add(new SettingsDatabaseConfigurationProvider(() => User));
        }

        private static SettingsFileDatabase Open(string directory)
        {
            return _databases.GetOrAdd(Path.GetFullPath(directory), x => new SettingsFileDatabase(x));
        }
    }
}
