using System.IO;

namespace Quanedex.LegacyConfiguration
{
    public interface IDefaultPaths
    {
        /// <summary>
        /// The installation folder, the parent of the start application's folder.
        /// </summary>
        DirectoryInfo InstallationDirectory { get; }

        DirectoryInfo StartApplicationDirectory { get; }

        /// <summary>
        /// In a development build: the project folder above the build output (bin).
        /// </summary>
        DirectoryInfo DevelopConfigIniDirectory { get; }

        DirectoryInfo GlobalSettingsDbDirectory { get; }

        string StartApplicationPath { get; }
    }
}
