/*
 * Resolves relative file names to absolute paths by probing an ordered list of search paths whose
 * $(Name) tokens are expanded from a variable table. The constructor fixes the install and start
 * directories, the search paths and the global variables. Each lookup then merges in ModuleDir and
 * ModuleSection for the requested or active module. FindPathFor consults a cache and otherwise
 * calls UncachedFindPathFor, which returns the first existing file or directory.
 */
namespace Quanedex.Common.Initialization
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Quanedex.LegacyConfiguration;

    /// <summary>
    /// Provides relative path search backed by an ini search path.
    /// </summary>
    public class PathSearcher : IPathSearcher
    {
        /// <summary>
        /// Keyed by lower-cased file and module name, so lookups differing only in case share an
        /// entry; only successful resolutions are stored, and each is rechecked on disk when hit.
        /// </summary>
        private readonly ConcurrentDictionary<(string fileName, string moduleName), string> _resolutionCache =
            new ConcurrentDictionary<(string fileName, string moduleName), string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="PathSearcher"/> class.
        /// </summary>
        /// <param name="searchPaths">The search paths to use.</param>
        /// <param name="installPath">The installation path.</param>
        /// <param name="startDir">The startup directory.</param>
        /// <param name="defaultPaths">The default paths implementation to use.</param>
        public PathSearcher(
            IReadOnlyCollection<string> searchPaths = null,
            string installPath = null,
            string startDir = null,
            IDefaultPaths defaultPaths = null)
        {
            defaultPaths = defaultPaths ?? DefaultPaths.Instance;

            // Neither path given takes both from defaultPaths; only startDir given takes its
            // parent as install directory, e.g. "C:\App\Start" gives "C:\App"; only installPath
            // given places startDir in its "Start" subfolder, e.g. "C:\App" gives "C:\App\Start".
            // When both are given, neither goes through DFile.AddDirSeparator here.
            if (installPath == null)
            {
                if (startDir == null)
                {
                    installPath = DFile.AddDirSeparator(defaultPaths.InstallationDirectory.FullName);
                    startDir = DFile.AddDirSeparator(defaultPaths.StartApplicationDirectory.FullName);
                }
                else
                {
                    installPath = DFile.AddDirSeparator(Path.GetDirectoryName(startDir));
                    startDir = DFile.AddDirSeparator(startDir);
                }
            }
            else if (startDir == null)
            {
                startDir = DFile.AddDirSeparator(Path.Combine(installPath, "Start"));
                installPath = DFile.AddDirSeparator(installPath);
            }

            // A null or empty collection falls back to the default ';'-separated list with empty
            // segments dropped, so "a;;b" yields two paths.
            var effectiveSearchPaths = searchPaths?.Count > 0
                ? searchPaths
                : LegacyGlobalOptions.GetDefaultSearchPaths(defaultPaths)
                    .Split(
                        new[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries);

            // StartDir goes through DFile.AddDirSeparator again here because the both-given case
            // above skipped it.
            var variables = new Dictionary<string, string>
            {
                { "OfficeVariantId", "QuanedexOffice" },
                { "StartDir", DFile.AddDirSeparator(startDir) },
                { "InstallDir", installPath },
                { "Configuration", "Release" }
            };

            // Outside a development folder there is no ConfigDir entry, so a $(ConfigDir) token
            // stays literal in any search path using it.
            if (DOffice.IsDevelopmentFolder())
            {
                variables["ConfigDir"] =
                    DFile.AddDirSeparator(defaultPaths.DevelopConfigIniDirectory.FullName);
            }

            Variables = variables;
            InstallPath = installPath;
            SearchPaths = effectiveSearchPaths;
        }

        /// <inheritdoc />
        public IDictionary<string, string> Variables { get; }

        /// <inheritdoc />
        public IReadOnlyCollection<string> SearchPaths { get; }

        /// <inheritdoc />
        public string InstallPath { get; }

        /// <summary>
        /// Example: InstallPath "C:\App\" and module "Lohn" give ModuleDir built from "C:\App\Lohn"
        /// and ModuleSection "Lohn". A blank name uses ModuleUtilities.ActiveModuleName.
        /// </summary>
        private Dictionary<string, string> CreateModuleVariables(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                moduleName = ModuleUtilities.ActiveModuleName;
            }

            var absoluteModulePath = Path.Combine(InstallPath, moduleName);

            return new Dictionary<string, string>()
            {
                { "ModuleDir", DFile.AddDirSeparator(absoluteModulePath) },
                { "ModuleSection", Path.GetFileName(absoluteModulePath) }
            };
        }

        /// <summary>
        /// Replaces each $(Key) occurrence case-sensitively in dictionary order; tokens without a
        /// matching key stay literal. If a referenced variable is null or empty the result is null
        /// so callers skip that path, e.g. "$(X)\bin" with X = "" returns null.
        /// </summary>
        private static string ExpandSearchPath(string searchPath, IDictionary<string, string> variables)
        {
            var finalSearchPath = searchPath;

            bool earlyReturn = false;

            foreach (var variable in variables)
            {
                var variableReference = $"$({variable.Key})";
                if (finalSearchPath.Contains(variableReference))
                {
                    finalSearchPath = finalSearchPath
                        .Replace(variableReference, variable.Value);

                    if (string.IsNullOrEmpty(variable.Value))
                    {
                        earlyReturn = true;
                        break;
                    }
                }
            }

            if (earlyReturn)
            {
                return null;
            }

            return finalSearchPath;
        }

        /// <inheritdoc />
        public string ExpandSearchPath(string searchPath)
        {
            return ExpandSearchPath(searchPath, (string)null);
        }

        /// <inheritdoc />
        public string ExpandSearchPath(string searchPath, string moduleName)
        {
            // Module variables are merged last, so they override a global variable with the same
            // key.
            return ExpandSearchPath(searchPath, CombineVariables(Variables, CreateModuleVariables(moduleName)));
        }

        /// <inheritdoc />
        public string FindPathFor(string relativeFileName)
        {
            return FindPathFor(relativeFileName, (string)null);
        }

        /// <summary>
        /// On duplicate keys later dictionaries win; a new dictionary is returned and the inputs
        /// stay unchanged.
        /// </summary>
        private static IDictionary<string, string> CombineVariables(
            params IDictionary<string, string>[] variables)
        {
            var dict = new Dictionary<string, string>();
            foreach (var source in variables)
            {
                foreach (var kvp in source)
                {
                    dict[kvp.Key] = kvp.Value;
                }
            }

            return dict;
        }

        /// <inheritdoc />
        public string FindPathFor(string relativeFileName, string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                moduleName = ModuleUtilities.ActiveModuleName;
            }

            // relativeFileName must not be null, since ToLowerInvariant is called on it.
            var cacheKey = (relativeFileName: relativeFileName.ToLowerInvariant(), moduleName: moduleName.ToLowerInvariant());

            if (_resolutionCache.TryGetValue(cacheKey, out var cachedResolution))
            {
                // A cached path that no longer exists is evicted and resolved again rather than
                // returned.
                if (Directory.Exists(cachedResolution) || File.Exists(cachedResolution))
                {
                    return cachedResolution;
                }

                _resolutionCache.TryRemove(cacheKey, out _);
            }

            var resolution = UncachedFindPathFor(relativeFileName, moduleName);
            // Failures are not cached, so a file created later is found on the next call.
            if (resolution == null)
            {
                return null;
            }

            _resolutionCache[cacheKey] = resolution;
            return resolution;
        }

        private string UncachedFindPathFor(string relativeFileName, string moduleName)
        {
            var variables = CombineVariables(Variables, CreateModuleVariables(moduleName));

            foreach (var searchPath in SearchPaths)
            {
                // Skips search paths whose referenced variable is empty.
                var absoluteSearchPath = ExpandSearchPath(searchPath, variables);
                if (string.IsNullOrEmpty(absoluteSearchPath))
                {
                    continue;
                }

                // GetFullPath collapses ".." segments, and Path.Combine returns relativeFileName
                // unchanged when it is rooted. The first search path in order that holds a
                // matching file or directory wins.
                var absoluteProbePath = Path.GetFullPath(Path.Combine(absoluteSearchPath, relativeFileName));
                if (Directory.Exists(absoluteProbePath) || File.Exists(absoluteProbePath))
                {
                    return absoluteProbePath;
                }
            }

            return null;
        }
    }
}
