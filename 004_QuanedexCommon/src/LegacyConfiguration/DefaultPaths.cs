/*
 * Works out the program's folders from the file it was started from: the start folder, its parent
 * as the installation folder, the project folder of a build, and the per-user settings folder.
 * Each path property computes a new value on every read, and none of them creates a folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Quanedex.LegacyConfiguration.LegacyInformation;

namespace Quanedex.LegacyConfiguration
{
    public class DefaultPaths : IDefaultPaths
    {
        public static IDefaultPaths Instance { get; } = new DefaultPaths();

        public string StartApplicationPath
        {
            get
            {
                var location = StartApplicationInfo.GetEntryAssembly(false)?.Location;
                // When there is no managed entry assembly, or its Location is empty, the path of
                // the process's main module is used.
                return string.IsNullOrEmpty(location) ? Process.GetCurrentProcess().MainModule!.FileName : location!;
            }
        }

        public DirectoryInfo StartApplicationDirectory => new DirectoryInfo(Path.GetDirectoryName(StartApplicationPath)!);

        /// <summary>
        /// A start folder at a drive root has no parent and is then its own installation folder.
        /// </summary>
        public DirectoryInfo InstallationDirectory => StartApplicationDirectory.Parent ?? StartApplicationDirectory;

        public DirectoryInfo DevelopConfigIniDirectory
        {
            get
            {
                // Walks up to the "bin" folder of a build output; outside one, the start folder.
                for (var dir = StartApplicationDirectory; dir.Parent != null; dir = dir.Parent)
                {
                    // Example: the start folder C:\src\App\bin\Debug walks up to bin and returns
                    // C:\src\App.
                    if (string.Equals(dir.Name, "bin", StringComparison.OrdinalIgnoreCase))
                        return dir.Parent;
                }
                return StartApplicationDirectory;
            }
        }

        public DirectoryInfo GlobalSettingsDbDirectory => new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quanedex", "Office"));
    }
}
