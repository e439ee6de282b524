using System;
using System.Collections.Generic;
using System.IO;
using Quanedex.ApplicationManagement.Platform;

namespace Quanedex.ApplicationManagement.CommonApplications
{
    /// <summary>
    /// An application the program management installs by name, with the feeds it comes from and
    /// the authorities that sign them.
    /// </summary>
    public class CommonApplication
    {
        public CommonApplication(string name) => Name = name;

        public string Name { get; }

        /// <summary>
        /// Taken from the program management's global setting FeedUrl; empty when it is not set.
        /// </summary>
        public IEnumerable<string> FeedUrls => Setting("FeedUrl");

        /// <summary>
        /// Taken from the program management's global setting FeedAuthority.
        /// </summary>
        public IEnumerable<string> Authorities => Setting("FeedAuthority");

        private static IEnumerable<string> Setting(string key)
        {
            var value = PlatformDependent.Get().GetGlobalConfigurationValue(key);
            return string.IsNullOrEmpty(value) ? Array.Empty<string>() : value!.Split(';');
        }
    }

    /// <summary>
    /// The applications of the new payroll product and where they are installed.
    /// </summary>
    public static class CommonApplications
    {
        public static CommonApplication ApplicationManagementWin { get; } = new CommonApplication("application-management-win");

        public static CommonApplication NextClient { get; } = new CommonApplication("next-wpf");

        public static CommonApplication NextServer { get; } = new CommonApplication("next-server");

        /// <summary>
        /// Program Files\Quanedex\name on Windows, /opt/quanedex/name elsewhere.
        /// </summary>
        public static string GetInstallPath(CommonApplication application)
        {
            return PlatformDependent.Get().IsWindows
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Quanedex", application.Name)
                : Path.Combine("/opt", "quanedex", application.Name);
        }
    }
}
