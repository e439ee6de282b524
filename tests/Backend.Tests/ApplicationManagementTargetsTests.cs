/*
 * Tests InvocationInfo, which takes its settings from command-line arguments through CliParser,
 * and the targets.xml list of applications it keeps. Each test points --data and --target-config
 * at a fresh test folder; a second InvocationInfo over the same folder re-reads targets.xml, which
 * is how saved changes are checked. ApplicationUtils.GetFromName is checked for name matching and
 * for refusals when the process is auto-elevated.
 */
using System.IO;
using System.Linq;
using Quanedex.ApplicationManagement;
using Quanedex.ApplicationManagement.Configuration;
using Quanedex.ApplicationManagement.Verctl;
using Xunit;

namespace Backend.Tests;

public class ApplicationManagementTargetsTests
{
    /// <summary>
    /// Always passes --data and --target-config for the test folder; extra arguments follow, and
    /// autoElevated goes to the constructor.
    /// </summary>
    static InvocationInfo Invocation(ApplicationManagementTestFolder tmp, bool autoElevated = false, params string[] more)
    {
        var args = new[] { "--data=" + tmp.Root, "--target-config=" + tmp.TargetsPath }.Concat(more);
        return new InvocationInfo(new CliParser(args), autoElevated);
    }

    [Fact]
    public void InvocationTakesItsSettingsFromTheCommandLine()
    {
        using var tmp = new ApplicationManagementTestFolder();

        // A leading "!" marks a flag as negated; the name is stored without it, as the assertion
        // below shows.
        var info = Invocation(tmp, false, "--flag=beta", "--flag=!silent", "--keep-cache", "--no-su");

        Assert.Equal(tmp.Root, info.DataDirectory);
        Assert.True(info.IsDataDirectoryOverridden);
        Assert.True(info.DontDeleteLocalBlobs);
        // "--no-su" turns super-user mode off, whoever runs it.
        Assert.False(info.IsSuperUser);
        Assert.Equal(new[] { "beta:False", "silent:True" }, info.RequestFlags!.Select(f => f.Name + ":" + f.Negated));
        // No targets.xml yet: nothing is listed and nothing can be added.
        Assert.Null(info.TargetConfiguration);
        Assert.False(info.AddAvailableApplication(tmp.App("a", "A")));
        Assert.False(File.Exists(tmp.TargetsPath));
    }

    [Fact]
    public void TargetsXmlKeepsAddedAndRemovedApplications()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var client = tmp.App("client", "Next-Client-Win");
        var server = tmp.App("server", "Next-Server");
        var info = Invocation(tmp);
        // Creates the configuration that the following AddAvailableApplication calls save into
        // targets.xml.
        info.InitializeTargetConfiguration();

        Assert.True(info.AddAvailableApplication(client));
        Assert.True(info.AddAvailableApplication(server));
        // A new invocation re-reads targets.xml, so this checks what was saved, in the order
        // added.
        Assert.Equal(new[] { "Next-Client-Win", "Next-Server" },
            Invocation(tmp).GetAvailableApplications().Select(a => a.Configuration.Name));

        Assert.True(info.RemoveAvailableApplication(client));
        var reread = Invocation(tmp);
        Assert.Equal(new[] { "Next-Server" }, reread.GetAvailableApplications().Select(a => a.Configuration.Name));
        Assert.True(reread.IsRootPathOfInstalledApplication(server));
        Assert.False(reread.IsRootPathOfInstalledApplication(client));
    }

    [Fact]
    public void TheToolsOwnFolderIsStoredAsDotAndFoundAgain()
    {
        using var tmp = new ApplicationManagementTestFolder();
        // An empty folder puts appInfo.xml directly in Root, making the data folder itself the
        // application.
        tmp.App("", "Application-Management-Win");
        var info = Invocation(tmp);
        info.InitializeTargetConfiguration();

        info.AddAvailableApplication(tmp.Root);

        // The data folder is saved as the relative path "." and resolves back to Root when read
        // again.
        Assert.Contains("Path=\".\"", File.ReadAllText(tmp.TargetsPath));
        var reread = Invocation(tmp);
        Assert.True(reread.IsRootPathOfInstalledApplicationManagement(tmp.Root));
        Assert.Equal(tmp.Root, reread.GetAvailableApplications().Single().RootPath);
    }

    [Fact]
    public void AnExplicitTargetConfigurationIsRefusedWhenAutoElevated()
    {
        using var tmp = new ApplicationManagementTestFolder();

        // The constructor throws because the helper always passes --target-config explicitly.
        var ex = Assert.Throws<ApplicationManagementException>(() => Invocation(tmp, autoElevated: true));

        Assert.Equal(ErrorCode.InvalidOperation, ex.Code);
    }

    [Fact]
    public void ApplicationsAreFoundByExactOrDashPrefixName()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var info = Invocation(tmp);
        info.InitializeTargetConfiguration();
        foreach (var name in new[] { "Next-Client-Win", "Next-Server", "Nextcloud" })
            info.AddAvailableApplication(tmp.App(name, name));
        info = Invocation(tmp);

        string[] Find(string? name, bool fuzzy) =>
            ApplicationUtils.GetFromName(info, name, fuzzy).Select(a => a.Configuration.Name).ToArray();

        // Fuzzy matching takes names that start with the text followed by a dash, ignoring case,
        // so Nextcloud is left out and "Client" matches nothing.
        Assert.Equal(new[] { "Next-Client-Win", "Next-Server" }, Find("next", true));
        Assert.Empty(Find("next", false));
        Assert.Equal(new[] { "Next-Server" }, Find("next-server", false));
        Assert.Empty(Find("Client", true));
        // A null name lists every application when fuzzy and throws InvalidOperation otherwise.
        Assert.Equal(3, Find(null, true).Length);
        Assert.Equal(ErrorCode.InvalidOperation,
            Assert.Throws<ApplicationManagementException>(() => Find(null, false)).Code);
    }

    [Fact]
    public void AnUnregisteredPathIsRefusedWhenAutoElevated()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var stray = tmp.App("stray", "Stray");
        var info = Invocation(tmp);

        // No targets.xml exists here, yet the path still resolves while not auto-elevated.
        Assert.Equal("Stray", ApplicationUtils.GetFromName(info, stray, false).Single().Configuration.Name);
        info.IsAutoElevated = true;
        // ToList forces enumeration, so the refusal is caught whether it comes from the call or
        // from iterating.
        var ex = Assert.Throws<ApplicationManagementException>(() => ApplicationUtils.GetFromName(info, stray, false).ToList());
        Assert.Equal(ErrorCode.SecurityViolation, ex.Code);
    }
}
