using System;
using System.IO;
using System.Linq;

namespace Quanedex.ApplicationManagement.Platform
{
    /// <summary>
    /// Finds the program management (quanedex-verctl.exe): either the given embedded copy, or the
    /// installed one whose path the global setting VerctlPath holds; with useFinder it is also
    /// looked for on the PATH.
    /// </summary>
    public class VerctlFinder
    {
        public const string FileName = "quanedex-verctl.exe";

        public VerctlFinder(bool useFinder)
        {
            var installed = PlatformDependent.Get().GetGlobalConfigurationValue("VerctlPath");
            if (installed != null && File.Exists(installed))
                Path = installed;
            else if (useFinder)
                Path = (Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(System.IO.Path.PathSeparator)
                    .Where(dir => dir.Length > 0)
                    .Select(dir => System.IO.Path.Combine(dir, FileName))
                    .FirstOrDefault(File.Exists);
        }

        public VerctlFinder(string embeddedPath)
        {
            if (File.Exists(embeddedPath))
                Path = embeddedPath;
        }

        public bool Found => Path != null;

        public string? Path { get; }
    }

    /// <summary>
    /// Finds the graphical program management next to verctl.
    /// </summary>
    public class GuiToolFinder
    {
        public const string FileName = "quanedex-verctl-gui.exe";

        public GuiToolFinder(string directory)
        {
            var path = System.IO.Path.Combine(directory, FileName);
            if (File.Exists(path))
                Path = path;
        }

        public bool Found => Path != null;

        public string? Path { get; }
    }
}
