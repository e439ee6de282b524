using System;
using Quanedex.AppConfiguration;
using Quanedex.Common;

namespace Quanedex.LicenseInformation
{
    /// <summary>
    /// The licence values kept in the global settings under /license.
    /// </summary>
    public static class LegacyLicenseConfiguration
    {
        public const string DefaultPathLicense = "/license";

        /// <summary>
        /// When the licence was last queried.
        /// </summary>
        [SettingsPath(DefaultPathLicense, "LastQuery")]
        public static DateTime? LastQuery {
            get => DConfiguration.GetDateTime(DefaultPathLicense, "LastQuery");
            set => DConfiguration.SetValue(DefaultPathLicense, "LastQuery", value, null);
        }
    }
}
