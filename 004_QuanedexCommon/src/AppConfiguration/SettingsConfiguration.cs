using System;
using System.IO;

namespace Quanedex.AppConfiguration
{
    public static class SettingsConfiguration
    {
        /// <summary>
        /// The folder of the user's settings store, below the user's application data.
        /// </summary>
        public static string UserSettingsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quanedex", "Office");
    }
}
