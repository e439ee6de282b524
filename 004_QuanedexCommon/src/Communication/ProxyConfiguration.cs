/*
 * Reads and writes the proxy settings through DConfiguration under the /proxy path, one key per
 * property, and builds a WebProxy from them. CreateProxy reads every property again on each call,
 * so a changed setting affects the next proxy it creates. The password is the only setting read
 * from and written to the LegacySettings.Global store, and it is written through
 * SetEncryptedValue. LegacyPropertyMapping pairs the old setting names with these properties,
 * looked up by reflection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using Quanedex.AppConfiguration;
using Quanedex.Common;

namespace Quanedex.Communication
{
    /// <summary>
    /// The proxy server for the program's connections, kept in the global settings under /proxy.
    /// </summary>
    public static class ProxyConfiguration
    {
        public const string DefaultPathProxy = "/proxy";

        [SettingsPath(DefaultPathProxy, "Enabled")]
        public static bool ProxyEnabled {
            get => DConfiguration.GetBool(DefaultPathProxy, "Enabled");
            set => DConfiguration.SetValue(DefaultPathProxy, "Enabled", value);
        }

        /// <summary>
        /// "host:port" or the proxy's URL.
        /// </summary>
        [SettingsPath(DefaultPathProxy, "Address")]
        public static string? ProxyAddress {
            get => DConfiguration.GetString(DefaultPathProxy, "Address");
            set => DConfiguration.SetValue(DefaultPathProxy, "Address", value);
        }

        [SettingsPath(DefaultPathProxy, "BypassLocal")]
        [SettingsProperty(DefaultValue = true)]
        public static bool ProxyBypassLocal {
            // An unset key yields the default true passed here, which agrees with the
            // SettingsProperty default above; the ! and .Value rely on that default being
            // returned.
            get => DConfiguration.GetBool(DefaultPathProxy, "BypassLocal", true)!.Value;
            set => DConfiguration.SetValue(DefaultPathProxy, "BypassLocal", value, true);
        }

        [SettingsPath(DefaultPathProxy, "UserName")]
        public static string? ProxyUserName {
            get => DConfiguration.GetString(DefaultPathProxy, "UserName");
            set => DConfiguration.SetValue(DefaultPathProxy, "UserName", value);
        }

        [SettingsPath(DefaultPathProxy, "Password")]
        public static string? ProxyPassword {
            get => DConfiguration.GetString(LegacySettings.Global, DefaultPathProxy, "Password");
            set => DConfiguration.SetEncryptedValue(LegacySettings.Global, DefaultPathProxy, "Password", value);
        }

        /// <summary>
        /// The earlier names of the proxy settings, still accepted in settings files.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, PropertyInfo>> LegacyPropertyMapping => new[]
        {
            Map("SysProxyUse", nameof(ProxyEnabled)),
            Map("SysProxyServer", nameof(ProxyAddress)),
            Map("SysProxyUser", nameof(ProxyUserName)),
            Map("SysProxyPassword", nameof(ProxyPassword)),
        };

        /// <summary>
        /// The configured proxy, or null when none is switched on.
        /// </summary>
        public static IWebProxy? CreateProxy()
        {
            var address = ProxyAddress;
            // A switched-off proxy or a blank address gives null, so the caller gets no proxy at
            // all.
            if (!ProxyEnabled || string.IsNullOrWhiteSpace(address))
                return null;
            if (!address!.Contains("://"))
                address = "http://" + address;
            var userName = ProxyUserName;
            // The second argument lets local addresses bypass the proxy when ProxyBypassLocal is
            // set; without a user name the process's default credentials are sent, otherwise the
            // stored user name and password.
            return new WebProxy(new Uri(address), ProxyBypassLocal)
            {
                Credentials = string.IsNullOrEmpty(userName) ? CredentialCache.DefaultCredentials : new NetworkCredential(userName, ProxyPassword),
            };
        }

        private static KeyValuePair<string, PropertyInfo> Map(string legacyName, string name)
        {
            // nameof at the call sites keeps these names in step with the properties; the !
            // assumes GetProperty finds a public static property of that name.
            return new KeyValuePair<string, PropertyInfo>(legacyName, typeof(ProxyConfiguration).GetProperty(name)!);
        }
    }
}
