using System.Windows;

namespace QUANEDEX.Olump
{
    /// <summary>
    /// A window that shows a configuration page for its <see cref="Config"/>; the pages read the
    /// sender from it.
    /// </summary>
    public class ConfigWindow : Window
    {
        public ConfigWindow(ConfigData config, object page)
        {
            Config = config;
            DataContext = config;
            Title = Properties.Resources.AppTitle;
            Content = page;
        }

        public ConfigData Config { get; }
    }
}
