using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Backend.Tests;

/// <summary>
/// The ERiC stand-in keeps the answers of the sends of this test run (and of the program runs it
/// starts) in a temporary folder, removed when the run ends.
/// </summary>
internal static class EricFolder
{
    [ModuleInitializer]
    internal static void SetUp()
    {
        var folder = Path.Combine(Path.GetTempPath(), "eric-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("QUANEDEX_ERIC_FOLDER", folder);
        // The test runner's own application domain is unloaded at the end; a default one ends with the process.
        EventHandler remove = (s, e) => { try { Directory.Delete(folder, true); } catch (IOException) { } };
        AppDomain.CurrentDomain.DomainUnload += remove;
        AppDomain.CurrentDomain.ProcessExit += remove;
    }
}
