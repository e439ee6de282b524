/*
 * Gathers process-wide helpers: a settable service provider, the title and file version of the
 * starting assembly, the application directory, process launching, a single-instance check and
 * Windows administrator tests. The admin tests read the group claims of the current Windows
 * identity. The domain test first looks up the computer domain's SID and reports false when none
 * can be read. Process starts and the domain lookup swallow their exceptions, so callers only see
 * a missing effect or a false result.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using Quanedex.LegacyConfiguration;
using Quanedex.LegacyConfiguration.LegacyInformation;

namespace Quanedex.Common;

/// <summary>
/// Zugriff auf Environment-Klasse plus ergänzende Methoden
/// Enthält ebenso Informationen zum Programm selbst
/// </summary>
public static class DSystem
{
    public static IServiceProvider ServiceProvider
    {
        // Reading before a provider is assigned throws; InternalServiceProvider reads the same
        // field without that check.
        get => _serviceProvider ?? throw new InvalidOperationException("Noch keine Services hinterlegt");
        set => _serviceProvider = value;
    }

    // Programm-Informationen

    public static string Title => ((AssemblyTitleAttribute)(StartApplicationInfo.GetEntryAssembly(false) ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyTitleAttribute), true)[0]).Title;

    public static string Fileversion => ((AssemblyFileVersionAttribute)(StartApplicationInfo.GetEntryAssembly(false) ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true)[0]).Version;

    public static bool IsDomainAdmin => TestDomainAdmin();

    public static bool IsLocalAdmin => TestLocalAdmin();

    /// <summary>
    /// Computed once when the class is first used; the trailing separator lets callers append file
    /// names directly.
    /// </summary>
    private static readonly string appdir = DFile.AddDirSeparator(DefaultPaths.Instance.StartApplicationDirectory.FullName);

    public static bool IsAdmin()
    {
        return IsLocalAdmin || IsDomainAdmin;
    }

    public static string AppDir => appdir;

    internal static IServiceProvider? InternalServiceProvider => _serviceProvider;

    private static IServiceProvider? _serviceProvider;

    /// <param name="file"></param>
    /// <see href="Process.StartInfo"/>
    public static void StartProcess(string file)
    {
        try
        {
            // The process object is disposed at once, so the call never waits for the started
            // process, and any start failure is swallowed.
            Process.Start(file)?.Dispose();
        }
        catch
        {
        }
    }

    /// <param name="file"></param>
    /// <param name="args"></param>
    /// <see href="Process.StartInfo"/>
    public static void StartProcess(string file, string args)
    {
        try
        {
            Process.Start(file, args)?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ermittelt, ob die Applikation schon einmal gestartet ist
    /// </summary>
    public static bool IsAppStarted()
    {
        string appname = Path.GetFileNameWithoutExtension(DefaultPaths.Instance.StartApplicationPath);

        int Counter = 0;
        foreach (Process p in Process.GetProcessesByName(appname))
        {
            try
            {
                // Only processes whose main module reports the expected product name are counted;
                // a process whose module cannot be read throws and is skipped.
                if (p.MainModule!.FileVersionInfo.ProductName == "QUANEDEX Office")
                {
                    Counter++;
                }
            }
            catch
            {
            }
            finally
            {
                p.Dispose();
            }
        }

        // The running instance normally matches its own name, so a count above one means another
        // copy is running.
        return Counter > 1;
    }

    public static void IsAppStartedExit()
    {
        if (IsAppStarted())
        {
            DDialog.MsgWarning(DOffice.ProductTitle + " ist bereits gestartet.");
            System.Environment.Exit(1);
        }
    }

    public static void OpenWebsite(string url)
    {
        StartProcess(url);
    }

    public static bool IsRunAsAdmin()
    {
        WindowsIdentity wi = WindowsIdentity.GetCurrent();
        WindowsPrincipal wp = new(wi);
        return wp.IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static bool TestLocalAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;

        var roleClaimType = identity.RoleClaimType;
        // Deny-only SIDs are included, so a member of Administrators still counts when the token
        // is filtered and not elevated, unlike IsRunAsAdmin, which checks the effective role.
        return identity.Claims
            .Where(x => x.Type == roleClaimType || x.Type == ClaimTypes.DenyOnlySid)
            .Any(x => x.Value == sid);
    }

    private static bool TestDomainAdmin()
    {
        var domainSid = GetDomainSid();
        if (domainSid == null) return false;

        using var identity = WindowsIdentity.GetCurrent();
        var sid = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid).Value;

        var roleClaimType = identity.RoleClaimType;
        return identity.Claims
            .Where(x => x.Type == roleClaimType || x.Type == ClaimTypes.DenyOnlySid)
            .Any(x => x.Value == sid);
    }

    private static SecurityIdentifier? GetDomainSid()
    {
        try
        {
            using var root = Domain.GetComputerDomain().GetDirectoryEntry();
            // The objectSid bytes of the domain's directory entry form the domain SID; any
            // failure, such as a machine outside a domain, yields null.
            return new SecurityIdentifier((byte[])root.Properties["objectSid"].Value!, 0);
        }
        catch
        {
            return null;
        }
    }
}
