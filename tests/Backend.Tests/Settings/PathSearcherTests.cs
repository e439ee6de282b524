/*
 * Checks how program and module files are found. Each test gets its own install folder with Start
 * and Lohn subfolders, and Dispose deletes it; Touch writes empty files there. A PathSearcher
 * tries its search paths in order, with the Start folder before the install folder. It looks in a
 * module folder only when a module is named and skips paths whose variables expand to empty.
 * Results are not cached, so a file deleted or added later is handled correctly on the next call.
 */
using System;
using System.IO;
using Quanedex.Common;
using Quanedex.Common.Initialization;
using Quanedex.LegacyConfiguration;
using Xunit;

namespace Backend.Tests.Settings;

public sealed class PathSearcherTests : IDisposable
{
    private readonly string _install = Path.Combine(Path.GetTempPath(), "install-test-" + Guid.NewGuid().ToString("N"));

    public PathSearcherTests()
    {
        Directory.CreateDirectory(Path.Combine(_install, "Start"));
        Directory.CreateDirectory(Path.Combine(_install, "Lohn"));
    }

    public void Dispose() => Directory.Delete(_install, true);

    private string Touch(params string[] parts)
    {
        var file = Path.Combine(_install, Path.Combine(parts));
        File.WriteAllText(file, "");
        return file;
    }

    [Fact]
    public void ProgramFiles_AreFoundInTheStartFolder()
    {
        var start = DefaultPaths.Instance.StartApplicationPath;

        Assert.Equal(start, DOffice.FindPathFor(Path.GetFileName(start)));
        Assert.Null(DOffice.FindPathFor("gibt-es-nicht.exe"));
    }

    [Fact]
    public void SearchPaths_AreProbedInOrder_PerModule_AndMissesAreSearchedAgain()
    {
        var searcher = new PathSearcher(installPath: _install);
        var inStart = Touch("Start", "config.exe");
        var inInstall = Touch("config.exe");
        var inModule = Touch("Lohn", "lohn.dll");

        Assert.Equal(inStart, searcher.FindPathFor("config.exe"));
        Assert.Equal(inModule, searcher.FindPathFor("lohn.dll", "Lohn"));
        // Without the module name, the Lohn folder is not searched.
        Assert.Null(searcher.FindPathFor("lohn.dll"));

        File.Delete(inStart);
        Assert.Equal(inInstall, searcher.FindPathFor("config.exe"));
        var later = Touch("Start", "spaeter.txt");
        Assert.Equal(later, searcher.FindPathFor("spaeter.txt"));
    }

    [Fact]
    public void SearchPath_WithAnEmptyVariable_IsSkipped()
    {
        var searcher = new PathSearcher(new[] { "$(Leer)", "$(ModuleDir)" }, _install);
        searcher.Variables["Leer"] = "";
        var inModule = Touch("Lohn", "x.dll");

        Assert.Null(searcher.ExpandSearchPath("$(Leer)"));
        // $(ModuleDir) expands to the module's folder under the install path, with a separator
        // added, and $(ModuleSection) expands to the module name itself.
        Assert.Equal(DFile.AddDirSeparator(Path.Combine(_install, "Lohn")) + "Lohn", searcher.ExpandSearchPath("$(ModuleDir)$(ModuleSection)", "Lohn"));
        Assert.Equal(inModule, searcher.FindPathFor("x.dll", "Lohn"));
    }
}
