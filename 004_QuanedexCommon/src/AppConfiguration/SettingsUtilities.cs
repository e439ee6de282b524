using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quanedex.LegacyConfiguration.LegacyInformation;

namespace Quanedex.AppConfiguration
{
    public static class SettingsUtilities
    {
        /// <summary>
        /// Options for settings values: enums are written by name.
        /// </summary>
        public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>
        /// The path without leading or trailing '/', for example "/app/oluemp" gives "app/oluemp".
        /// </summary>
        public static string NormalizePath(string? path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');

        /// <summary>
        /// The configuration key of a store entry, for example "/app/oluemp" and "InstallDir" give
        /// "app:oluemp:InstallDir".
        /// </summary>
        public static string GetConfigPath(string path, string key)
        {
            var normalized = NormalizePath(path).Replace('/', ':');
            return normalized.Length == 0 ? key : normalized + ":" + key;
        }

        /// <summary>
        /// The full name of a store entry, for example "app/oluemp/InstallDir".
        /// </summary>
        public static string GetFullPath(string path, string key)
        {
            var normalized = NormalizePath(path);
            return normalized.Length == 0 ? key : normalized + "/" + key;
        }

        /// <summary>
        /// The version of the start application: its file version, else its assembly version.
        /// </summary>
        public static Version? LoadStartAppVersion()
        {
            var assembly = StartApplicationInfo.GetEntryAssembly(false);
            if (assembly == null)
                return null;
            var fileVersion = assembly.GetCustomAttributes<AssemblyFileVersionAttribute>().FirstOrDefault()?.Version;
            return Version.TryParse(fileVersion, out var version) ? version : assembly.GetName().Version;
        }
    }
}
