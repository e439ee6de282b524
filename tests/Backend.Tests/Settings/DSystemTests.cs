using System.IO;
using Quanedex.Common;
using Quanedex.LegacyConfiguration;
using Xunit;

namespace Backend.Tests.Settings;

public class DSystemTests
{
    [Fact]
    public void SystemHelpers_DescribeTheRunningProgram()
    {
        Assert.Equal(DFile.AddDirSeparator(DefaultPaths.Instance.StartApplicationDirectory.FullName), DSystem.AppDir);
        Assert.True(File.Exists(DSystem.AppDir + Path.GetFileName(DefaultPaths.Instance.StartApplicationPath)));
        Assert.False(DSystem.IsAppStarted());
        Assert.False(DSystem.IsDomainAdmin);
        DSystem.StartProcess(Path.Combine(Path.GetTempPath(), "gibt-es-nicht.exe"));
    }
}
