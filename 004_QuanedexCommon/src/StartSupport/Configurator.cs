using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Quanedex.Common.StartSupport;

/// <summary>
/// Der Konfigurator der QUANEDEX Office
/// </summary>
public static class Configurator
{
    /// <summary>
    /// Gibt den vollständigen Pfad auf die Datei "config.exe" zurück.
    /// </summary>
    /// <remarks>
    /// Die Eigenschaft kann gesetzt werden, um den Wert zu überschreiben.
    /// </remarks>
    public static string ConfigExePath { get; set; } = DOffice.FindPathFor("config.exe");

    /// <summary>
    /// Ermittelt, ob das Konfigurations-Assembly bereits geladen ist, oder lädt es
    /// gemäß <see cref="ConfigExePath"/>.
    /// </summary>
    /// <returns>
    /// Ein .Net-Assembly ohne Manifest (für nichttypisierten Zugriff).
    /// </returns>
    public static Assembly GetConfigAssembly()
    {
        // Reuses an already loaded assembly named config (case-insensitive) so the same types are
        // not loaded twice; SingleOrDefault throws if two are loaded.
        return
            AppDomain.CurrentDomain
                .GetAssemblies()
                .SingleOrDefault(x => string.Equals(x.GetName().Name, "config", StringComparison.OrdinalIgnoreCase))
            ?? Assembly.LoadFrom(ConfigExePath);
    }

    /// <summary>
    /// Throws if the type is missing; lookup ignores case.
    /// </summary>
    public static Type GetConfigType(string typeName) =>
        GetConfigAssembly().GetType(typeName, true, true)!;

    /// <summary>
    /// Zeigt die Registrierung des Produktes als externer Prozess an.
    /// </summary>
    /// <returns>Exitcode von ShowDialog</returns>
    public static int ShowRegistration()
    {
        // Blocks the caller until the external process exits; its exit code is returned.
        Process? pr = Process.Start(ConfigExePath, "/k");
        if (pr == null)
        {
            throw new FileNotFoundException("Fehler beim Starten des Konfigurators");
        }

        pr.WaitForExit();
        return pr.ExitCode;
    }
}
