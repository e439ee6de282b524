/*
 * Represents an application installed under a root directory. Its configuration comes from
 * appInfo.xml and its optional version record from versionInfo.xml in that directory. The
 * path-only constructor requires appInfo.xml and deserializes it, while the other constructor
 * takes the configuration from the caller and reads no appInfo file. GetFeedUrls combines the
 * configuration, an override URL and a global mirror setting into the order of feeds to try.
 * SetVersionInfo and ReloadConfigurationFromRootPath keep the cached VersionInfo and Configuration
 * properties in step with the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Quanedex.ApplicationManagement.Configuration;
using Quanedex.ApplicationManagement.Ipc;
using Quanedex.ApplicationManagement.Platform;
using Quanedex.ApplicationManagement.Verctl;

namespace Quanedex.ApplicationManagement.Update
{
    public class Application
    {
        /// <summary>
        /// Treats two applications as equal when their appInfo.xml paths match by exact,
        /// case-sensitive string comparison, so Application objects built from the same root string
        /// count as one in sets and dictionaries.
        /// </summary>
        public class TargetPathComparer : IEqualityComparer<Application>
        {
            public static readonly TargetPathComparer Instance = new TargetPathComparer();

            private TargetPathComparer()
            {
            }

            public bool Equals(Application x, Application y)
            {
                if (x == null && y == null)
                    return true;
                if (x == null || y == null)
                    return false;

                return x.AppInfoPath.Equals(y.AppInfoPath);
            }

            public int GetHashCode(Application obj)
            {
                return obj.AppInfoPath.GetHashCode();
            }
        }

        public Application(string rootPath, ApplicationType configuration)
        {
            AppInfoPath = Path.Combine(rootPath, "appInfo.xml");
            RootPath = rootPath;
            Configuration = configuration;
            // VersionInfoPath has to be assigned before GetVersionInfo runs, because that method
            // reads it.
            VersionInfoPath = Path.Combine(RootPath, "versionInfo.xml");
            VersionInfo = GetVersionInfo();
        }

        public Application(string rootPath)
        {
            AppInfoPath = Path.Combine(rootPath, "appInfo.xml");

            // Fails before any version or configuration file is read when the root holds no
            // appInfo.xml.
            if (!File.Exists(AppInfoPath))
                throw new ApplicationManagementException(ErrorCode.TargetNotFound, "Die Anwendung wurde nicht gefunden");
            
            RootPath = rootPath;
            VersionInfoPath = Path.Combine(RootPath, "versionInfo.xml");
            VersionInfo = GetVersionInfo();

            using (var cfgStream = File.OpenRead(AppInfoPath))
                Configuration = ConfigurationSerializer.DeserializeApplicationType(cfgStream);
        }
        public string AppInfoPath { get; }
        public string RootPath { get; }
        public string VersionInfoPath { get; }
        public ApplicationType Configuration { get; private set; }
        public VersionInfoType VersionInfo { get; private set; }

        public string OverrideFeedUrl { get; set; }

        public IEnumerable<string> GetFeedUrls()
        {
            // An override URL replaces every configured feed and the mirror.
            if (OverrideFeedUrl != null)
                yield return OverrideFeedUrl;
            else
            {
                var feedMirror = PlatformDependent.Get().GetGlobalConfigurationValue("FeedMirror");
                var hasReturnedMirror = false;

                foreach (var feedUrl in Configuration.FeedUrls)
                {
                    if ((feedUrl.StartsWith("http")) && (!hasReturnedMirror))
                    {
                        if (feedMirror != null)
                        {
                            Logger.Log("Feed-Mirror konfiguriert: " + feedMirror);
                            yield return feedMirror;
                        }
                        hasReturnedMirror = true;
                    }

                    yield return feedUrl;
                }
            }
        }

        public ApplicationInfoType GetApplicationInfo(InvocationInfo info)
        {
            // Each icon field stays null when the configuration has no Icon element.
            return new ApplicationInfoType(Configuration.Product, RootPath, info.IsRootPathOfInstalledApplicationManagement(RootPath))
            {
                IconPath = Configuration.Icon?.Path,
                IconIndex = Configuration.Icon?.Index,
                IconImagePath = Configuration.Icon?.ImagePath,
                IgnoredRunningApplications = Configuration.IgnoredRunningApplications,
                Metadata = Configuration.Metadata
            };
        }

        public void SetVersionInfo(VersionInfoType versionInfo)
        {
            using (var stream = File.Create(VersionInfoPath))
            {
                // VersionInfo is replaced only after serialization finishes without throwing.
                ConfigurationSerializer.Serialize(stream, versionInfo);
                VersionInfo = versionInfo;
            }
        }

        /**
         * <summary>Lädt die Konfiguration neu aus dem Root-Pfad.</summary>
         */
        public void ReloadConfigurationFromRootPath()
        {
            // A missing appInfo.xml leaves the current Configuration in place.
            if (File.Exists(AppInfoPath))
            {
                using (var stream = File.OpenRead(AppInfoPath))
                    Configuration = ConfigurationSerializer.DeserializeApplicationType(stream);
            }
        }

        private VersionInfoType GetVersionInfo()
        {
            // A missing versionInfo.xml yields null, so callers must allow VersionInfo to be null.
            if (!File.Exists(VersionInfoPath))
                return null;

            using (var stream = File.OpenRead(VersionInfoPath))
                return ConfigurationSerializer.DeserializeVersionInfoType(stream);
        }
    }
}
