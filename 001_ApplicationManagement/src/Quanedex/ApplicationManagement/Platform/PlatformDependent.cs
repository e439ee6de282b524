using System;
using System.IO;

namespace Quanedex.ApplicationManagement.Platform
{
    /// <summary>
    /// What differs between operating systems. Get() picks the implementation for the running
    /// system once.
    /// </summary>
    public abstract class PlatformDependent
    {
        static readonly Lazy<PlatformDependent> Instance = new Lazy<PlatformDependent>(() =>
            Environment.OSVersion.Platform == PlatformID.Win32NT ? new WindowsPlatform() : (PlatformDependent)new LinuxPlatform());

        public static PlatformDependent Get() => Instance.Value;

        public abstract bool IsWindows { get; }

        public abstract bool GetIsSuperUser();

        /// <summary>
        /// The data directory belongs to the user who runs the program management.
        /// </summary>
        public string GetDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quanedex", "ApplicationManagement");
        }

        public abstract IFileSystemHelper GetFileSystemHelper();

        /// <summary>
        /// A machine-wide setting of the program management, null when it is not set.
        /// </summary>
        public abstract string? GetGlobalConfigurationValue(string key);

        public abstract ILauncherHelper? GetLauncherHelper();

        /// <summary>
        /// Takes back a file association that an installation registered.
        /// </summary>
        public abstract void RemoveFileAssociation(string extension, string progId);
    }

    public interface IFileSystemHelper
    {
        bool PathsEqual(string path1, string path2);

        /// <summary>
        /// True when dir lies below root; root itself is not contained in itself.
        /// </summary>
        bool DirectoryIsContained(string root, string dir);
    }

    public interface ILauncherHelper
    {
        /// <summary>
        /// Tells the desktop that shortcuts and associations have changed.
        /// </summary>
        void NotifyOperatingSystem();
    }

    public class FileSystemHelper : IFileSystemHelper
    {
        readonly StringComparison _comparison;

        public FileSystemHelper(StringComparison comparison)
        {
            _comparison = comparison;
        }

        public bool PathsEqual(string path1, string path2)
        {
            return string.Equals(Normalize(path1), Normalize(path2), _comparison);
        }

        public bool DirectoryIsContained(string root, string dir)
        {
            return Normalize(dir).StartsWith(Normalize(root) + Path.DirectorySeparatorChar, _comparison);
        }

        static string Normalize(string path)
        {
            var full = Path.GetFullPath(path);
            var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length == 0 || trimmed.EndsWith(":") ? full : trimmed;
        }
    }
}
