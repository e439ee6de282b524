using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Quanedex.Common;
using Quanedex.Common.Initialization;

namespace Backend.Tests;

/// <summary>
/// Runs the stand-ins of the migration from the test's folder: the new payroll program (serving the
/// pipe for one database token, writing what it handled to a log) and the program management (found
/// through DLVERCTL_VERCTLPATH and as the embedded copy; its data folder lies in the local application
/// data, which the test's SettingsFolders make temporary). Everything is stopped and removed on Dispose.
/// </summary>
internal sealed class MigrationStandIns : IDisposable
{
    private static readonly string Bin = Path.GetDirectoryName(typeof(MigrationStandIns).Assembly.Location)!;
    private readonly object? _pathSearcher = PathSearcherField.GetValue(null);
    private Process? _next;

    private static FieldInfo PathSearcherField => typeof(DOffice).GetField("_pathSearcher", BindingFlags.NonPublic | BindingFlags.Static)!;

    public MigrationStandIns()
    {
        Root = Path.Combine(Path.GetTempPath(), "migration-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        VerctlData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quanedex", "ApplicationManagement");
        Environment.SetEnvironmentVariable("DLVERCTL_VERCTLPATH", Path.Combine(Bin, "quanedex-verctl.exe"));
        // The program's search paths start at the folder of the program that was started.
        PathSearcherField.SetValue(null, new PathSearcher(startDir: Bin));
        // Each run has its own pipe to the new program.
        Environment.SetEnvironmentVariable("QUANEDEX_DUE_PIPE", "quanedex-test-" + Guid.NewGuid().ToString("N"));
    }

    public string Root { get; }

    public string VerctlData { get; }

    public string NextLog => Path.Combine(Root, "next.log");

    public string[] NextRecords => File.Exists(NextLog) ? File.ReadAllLines(NextLog) : Array.Empty<string>();

    public void Feed(params string[] lines)
    {
        Directory.CreateDirectory(VerctlData);
        File.WriteAllLines(Path.Combine(VerctlData, "feed.txt"), lines);
    }

    public void StartNext(string databaseToken)
    {
        _next = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "next-lohnabzug.exe")}\" --db-token {databaseToken} --log \"{NextLog}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        _next.StandardOutput.ReadLine(); // "ready"
    }

    /// <summary>
    /// Runs the start as its own process with the given environment and waits for its end: its
    /// output followed by its error output, and its exit code.
    /// </summary>
    public static (string Output, int ExitCode) RunStart(string[] environment, params string[] args)
    {
        var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "Backend.exe")}\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var variable in environment)
            startInfo.EnvironmentVariables[variable.Split('=')[0]] = variable.Split('=')[1];
        using var start = Process.Start(startInfo)!;
        var error = start.StandardError.ReadToEndAsync();
        string output = start.StandardOutput.ReadToEnd();
        start.WaitForExit();
        return (output + error.Result, start.ExitCode);
    }

    public void Dispose()
    {
        if (_next != null)
        {
            _next.StandardInput.Close();
            _next.WaitForExit(5000);
            _next.Dispose();
        }

        Environment.SetEnvironmentVariable("DLVERCTL_VERCTLPATH", null);
        Environment.SetEnvironmentVariable("QUANEDEX_DUE_PIPE", null);
        PathSearcherField.SetValue(null, _pathSearcher);
        Directory.Delete(Root, true);
    }
}
