using System;
using System.Net;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Common.OSTC;

namespace Eve
{
    /// <summary>
    /// The settings of the trust centre's online service (OSTC), kept in the global settings under
    /// /ostc: the address of its production and its test system, and the access data.
    /// </summary>
    public static class OstcConfig
    {
        public const string DefaultPathOstc = "/ostc";

        [SettingsPath(DefaultPathOstc, "ProductionUri")]
        public static string? ProductionUri {
            get => DConfiguration.GetString(DefaultPathOstc, "ProductionUri", null);
            set => DConfiguration.SetValue(DefaultPathOstc, "ProductionUri", value);
        }

        [SettingsPath(DefaultPathOstc, "TestUri")]
        public static string? TestUri {
            get => DConfiguration.GetString(DefaultPathOstc, "TestUri", null);
            set => DConfiguration.SetValue(DefaultPathOstc, "TestUri", value);
        }

        [SettingsPath(DefaultPathOstc, "UserName")]
        public static string? UserName {
            get => DConfiguration.GetString(LegacySettings.Global, DefaultPathOstc, "UserName");
            set => DConfiguration.SetEncryptedValue(LegacySettings.Global, DefaultPathOstc, "UserName", value);
        }

        [SettingsPath(DefaultPathOstc, "Password")]
        public static string? Password {
            get => DConfiguration.GetString(LegacySettings.Global, DefaultPathOstc, "Password");
            set => DConfiguration.SetEncryptedValue(LegacySettings.Global, DefaultPathOstc, "Password", value);
        }

        /// <summary>
        /// The access data for the service; none while no user name is set.
        /// </summary>
        public static ICredentials? CredentialsV2_5 =>
            string.IsNullOrEmpty(UserName) ? null : new NetworkCredential(UserName, Password);

        public static Uri GetServiceUri(ServerType serverType)
        {
            var key = serverType == ServerType.Test ? nameof(TestUri) : nameof(ProductionUri);
            var uri = serverType == ServerType.Test ? TestUri : ProductionUri;
            if (string.IsNullOrWhiteSpace(uri))
                throw new InvalidOperationException($"Für den Trust-Center-Dienst (OSTC) ist keine Adresse eingestellt ({DefaultPathOstc}/{key}).");
            return new Uri(uri);
        }
    }
}
