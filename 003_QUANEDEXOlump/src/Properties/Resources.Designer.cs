using System.Globalization;
using System.Resources;

namespace QUANEDEX.Olump.Properties
{
    /// <summary>
    /// The program's texts (Resources.resx).
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("QUANEDEX.Olump.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        /// <summary>The title of the program's windows and messages.</summary>
        internal static string AppTitle => ResourceManager.GetString("AppTitle", Culture);
    }
}
