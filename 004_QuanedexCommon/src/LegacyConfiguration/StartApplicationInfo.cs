using System;
using System.Reflection;

namespace Quanedex.LegacyConfiguration.LegacyInformation
{
    public static class StartApplicationInfo
    {
        /// <summary>
        /// The assembly the process was started with; null (or, if asked, an exception) when the
        /// process was not started from a managed program.
        /// </summary>
        public static Assembly? GetEntryAssembly(bool throwIfMissing)
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null && throwIfMissing)
                throw new InvalidOperationException("Die Startanwendung ist nicht bekannt.");
            return assembly;
        }
    }
}
