/*
 * Checks the importer for line-based settings files. These hold key=value lines with the Sys
 * prefix, [path] sections and lines that start with ";". A full import through Program.Main puts
 * each setting into the global store or the user store. Any one bad line makes the import throw
 * before anything is written.
 */
using System;
using System.IO;
using System.Net;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Communication;
using Xunit;

namespace Backend.Tests.Settings;

public class SettingsImportTests
{
    [Fact]
    public void Import_ThroughTheStart_WritesGlobalAndUserSettings()
    {
        using var folders = new SettingsFolders();
        var file = Path.Combine(folders.Root, "import.txt");
        File.WriteAllLines(file, new[]
        {
            "; Einstellungen",
            "SysDbType=Server",
            "SysDbUserPassword=geheim",
            "SysUpdateTime=5",
            "SysProxyServer=127.0.0.1:3128",
            "SysProxyUse=1",
            "[/settings]",
            "ToolTip=0",
            "[App/Oluemp]",
            "LogExtraTransmissions=1",
            "[/eigenes]",
            "Wert=abc",
        });

        Assert.Equal(0, Program.Main(new[] { "/import:" + file }));

        // Running set-up again makes the assertions below read the values back from the stores the
        // import wrote.
        folders.SetUp();
        Assert.Equal(DDatabaseType.Server, DConfiguration.SysDbType);
        Assert.Equal("geheim", DConfiguration.SysDbUserPassword);
        Assert.False(DConfiguration.SysTooltips);
        Assert.True(DConfiguration.OluempLogExtraTransmissions);
        // The proxy server line and the proxy use line together make CreateProxy return a WebProxy
        // for that address.
        Assert.Equal(new Uri("http://127.0.0.1:3128/"), ((WebProxy)ProxyConfiguration.CreateProxy()!).Address);
        Assert.Equal("abc", DConfiguration.GetString("eigenes", "wert"));
        Assert.Equal(5, DConfiguration.SysUpdateTime);
        Assert.Contains("UpdateTime", File.ReadAllText(folders.UserStore));
        // The password arrives in plain text but must not appear as plain text in the global
        // store.
        Assert.DoesNotContain("geheim", File.ReadAllText(folders.DefaultGlobalStore));
    }

    [Theory]
    [InlineData("SysUnbekannt=1")]
    [InlineData("SysDbType=Irgendwo")]
    [InlineData("SysConfigDir=/tmp")]
    [InlineData("ohne Gleichheitszeichen")]
    public void Import_WithAWrongLine_WritesNothing(string wrongLine)
    {
        using var folders = new SettingsFolders();
        var lines = new[] { "SysConnectionTimeout=99", wrongLine };

        // The valid first line comes before the bad one, so this checks that the import stops
        // without writing anything.
        Assert.Throws<InvalidDataException>(() => new SettingFileImporter(LegacySettings.Global, true, DefaultWellKnownSettingsProvider.Instance).Import(lines));
        // The timeout still has its default of 30, so the 99 from the first line was not stored.
        Assert.Equal(30, DConfiguration.SysConnectionTimeout);
    }
}
