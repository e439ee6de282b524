using System;
using System.Diagnostics;

namespace Quanedex.ApplicationManagement
{
    /// <summary>
    /// The log of the program management. It writes to the trace listeners the host has set up.
    /// </summary>
    public static class Logger
    {
        public static void Log(string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
        }

        public static void Log(Exception ex, string message)
        {
            Log(message + ": " + ex);
        }
    }
}
