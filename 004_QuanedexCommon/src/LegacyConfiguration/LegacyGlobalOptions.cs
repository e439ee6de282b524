namespace Quanedex.LegacyConfiguration
{
    public static class LegacyGlobalOptions
    {
        /// <summary>
        /// The ';'-separated search list with the variables that the path searcher expands: the
        /// start folder, the module folder, the installation folder and, in a development build,
        /// the project folder and its build output.
        /// </summary>
        public static string GetDefaultSearchPaths(IDefaultPaths defaultPaths)
        {
            return "$(StartDir);$(ModuleDir);$(InstallDir);$(ConfigDir);$(ConfigDir)bin/$(Configuration)/";
        }
    }
}
