/*
 * Provides the application version. The version is loaded from settings once, on first use, and
 * then cached. It is formatted as four dotted fields of at least two digits each. The Try methods
 * pass a missing version through as null, while the Get methods throw NotSupportedException
 * instead.
 */
using Quanedex.AppConfiguration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Quanedex.Common
{
  public static class DApplicationVersion
  {
    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers share one load. The result is cached
    /// even when it is null, so a missing version is never looked up again.
    /// </summary>
    private static readonly Lazy<Version> CurrentVersion = new Lazy<Version>(
      SettingsUtilities.LoadStartAppVersion, LazyThreadSafetyMode.ExecutionAndPublication
      );

    public static Version? TryGetCurrentVersion()
    {
      return CurrentVersion.Value;
    }

    public static Version GetCurrentVersion()
    {
      var version = TryGetCurrentVersion();
      if (version == null)
        throw new NotSupportedException("Die Programmversion von Lohnabzug konnte nicht ermittelt werden. Bitte reparieren Sie Ihre Installation.");
      return version;
    }

    public static string? TryGetCurrentVersionString()
    {
      return FormatVersion(TryGetCurrentVersion());
    }

    public static string GetCurrentVersionString()
    {
      return FormatVersion(GetCurrentVersion());
    }

    [return: NotNullIfNotNull("version")]
    private static string? FormatVersion(Version? version)
    {
      if (version == null)
        return null;

      return $"{version.Major:D2}" + "." +
             $"{version.Minor:D2}" + "." +
             $"{version.Build:D2}" + "." +
             $"{version.Revision:D2}";
    }
  }
}
