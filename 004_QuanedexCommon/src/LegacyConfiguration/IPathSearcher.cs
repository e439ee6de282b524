using System.Collections.Generic;

namespace Quanedex.LegacyConfiguration
{
    public interface IPathSearcher
    {
        IDictionary<string, string> Variables { get; }

        IReadOnlyCollection<string> SearchPaths { get; }

        string InstallPath { get; }

        string ExpandSearchPath(string searchPath);

        string ExpandSearchPath(string searchPath, string moduleName);

        /// <summary>
        /// The full path of the first match in the search paths, or null.
        /// </summary>
        string FindPathFor(string relativeFileName);

        string FindPathFor(string relativeFileName, string moduleName);
    }
}
