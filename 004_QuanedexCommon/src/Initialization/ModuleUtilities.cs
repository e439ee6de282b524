namespace Quanedex.Common.Initialization
{
    /// <summary>
    /// Provides utilities for functions that rely on relative paths within the active module.
    /// And in general where the configuration should have knowledge of this according to 'channel' definitions (e.g. LOCL, SODF).
    /// </summary>
    public static class ModuleUtilities
    {
        /// <summary>
        /// Gets or sets the current relevant module name.
        /// </summary>
        public static string ActiveModuleName { get; set; } = "Start";
    }
}
