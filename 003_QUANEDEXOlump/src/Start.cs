using System;
using System.Windows;

namespace QUANEDEX.Olump
{
    /// <summary>
    /// The WPF program's start: opens the main window.
    /// </summary>
    public static class Start
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new AppWindow());
        }
    }
}
