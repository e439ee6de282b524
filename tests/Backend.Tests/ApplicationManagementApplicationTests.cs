using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quanedex.ApplicationManagement;
using Quanedex.ApplicationManagement.Configuration;
using Quanedex.ApplicationManagement.Ipc;
using Quanedex.ApplicationManagement.Update;
using Quanedex.ApplicationManagement.Verctl;
using Xunit;

namespace Backend.Tests;

public class ApplicationManagementApplicationTests
{
    /// <summary>
    /// Keeps every reported description in order, so a test can look for one status text and check
    /// which came last.
    /// </summary>
    class Collect : IProgress<Quanedex.ApplicationManagement.Ipc.TaskStatus>
    {
        public readonly List<string> Texts = new List<string>();
        /// <summary>
        /// The null-forgiving operator assumes every report carries a description.
        /// </summary>
        public void Report(Quanedex.ApplicationManagement.Ipc.TaskStatus value) => Texts.Add(value.Description!);
    }

    [Fact]
    public void AnInstalledApplicationIsReadWithItsFeedsMirrorFirst()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var root = tmp.App("app", "Next-Client-Win", "next-wpf",
            "<FeedUrls><Url>file:///srv/feed</Url><Url>https://a/feed</Url><Url>https://b/feed</Url></FeedUrls>" +
            "<Icon><Path>client.exe</Path><Index>2</Index></Icon><Metadata><Entry Key=\"channel\" Value=\"beta\" /></Metadata>");
        tmp.Write("app/versionInfo.xml", "<VersionInfo><InstalledFiles><File Path=\"client.exe\" /></InstalledFiles></VersionInfo>");
        var info = new InvocationInfo(new CliParser(new[] { "--target-config=" + tmp.TargetsPath }), false);

        var app = new Application(root);
        Assert.Equal("client.exe", app.VersionInfo.InstalledFiles!.Single().Path);
        var ipcInfo = app.GetApplicationInfo(info);
        Assert.Equal(("next-wpf", root, "client.exe", 2, "beta"),
            (ipcInfo.Application, ipcInfo.TargetPath, ipcInfo.IconPath, ipcInfo.IconIndex, ipcInfo.Metadata!.Single().Value));

        Assert.Equal(new[] { "file:///srv/feed", "https://a/feed", "https://b/feed" }, app.GetFeedUrls());
        // The variable is process-wide, so the finally block clears it again for the tests that
        // follow.
        Environment.SetEnvironmentVariable("DLVERCTL_FEEDMIRROR", "https://mirror/feed");
        try
        {
            // The mirror is expected right after the file feed and ahead of both remote feeds.
            Assert.Equal(new[] { "file:///srv/feed", "https://mirror/feed", "https://a/feed", "https://b/feed" }, app.GetFeedUrls());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DLVERCTL_FEEDMIRROR", null);
        }

        app.SetVersionInfo(new VersionInfoType { InstalledFiles = new List<InstalledFileType> { new InstalledFileType { Path = "other.dll" } } });
        // A fresh Application reads the folder again, so this proves SetVersionInfo wrote to disk
        // and did not only change memory.
        Assert.Equal("other.dll", new Application(root).VersionInfo.InstalledFiles!.Single().Path);
    }

    [Fact]
    public void AFolderWithoutAppInfoIsNoApplication()
    {
        using var tmp = new ApplicationManagementTestFolder();

        var ex = Assert.Throws<ApplicationManagementException>(() => new Application(tmp.Root));

        Assert.Equal(ErrorCode.TargetNotFound, ex.Code);
    }

    /// <summary>
    /// Builds an installed Next-Server: marked folder, versionInfo.xml that lists appInfo.xml among
    /// the installed files, and an entry in targets.xml.
    /// </summary>
    static (InvocationInfo info, string root) Installed(ApplicationManagementTestFolder tmp, string versionInfo)
    {
        var root = tmp.App("app", "Next-Server");
        tmp.Write("app/bin/server.dll", "x");
        tmp.Write("app/readme.txt", "x");
        tmp.Write("app/" + VerctlManagedMarker.FileName, "Next-Server");
        tmp.Write("app/versionInfo.xml", "<VersionInfo>" + versionInfo +
            "<InstalledFiles><File Path=\"appInfo.xml\" /><File Path=\"bin/server.dll\" /><File Path=\"readme.txt\" /></InstalledFiles></VersionInfo>");
        var info = new InvocationInfo(new CliParser(new[] { "--target-config=" + tmp.TargetsPath }), false);
        // Without this no targets.xml exists and AddAvailableApplication returns false, as the
        // targets tests show.
        info.InitializeTargetConfiguration();
        info.AddAvailableApplication(root);
        return (info, root);
    }

    static Task Uninstall(InvocationInfo info, string root, Collect? progress = null)
    {
        var app = ApplicationUtils.GetFromName(info, root, false).Single();
        return new Uninstaller(info, new RequestFlags(info.RequestFlags), app) { Progress = progress }.UninstallAsync();
    }

    [Fact]
    public async Task UninstallRunsItsCommandAndRemovesFilesShortcutsAndTarget()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var shortcut = tmp.Write("desktop/next-server.desktop", "[Desktop Entry]");
        var ran = Path.Combine(tmp.Root, "ran.txt");
        // The command writes the root path it was given to ran.txt and prints a status marker
        // line, which has to reach Progress as a status text.
        var (info, root) = Installed(tmp,
            $"<BeforeUninstall><Command><Path>/bin/sh</Path><Arguments>-c \"echo $DLVERCTL_ROOTPATH > {ran}; echo '##dlverctl_set_status U3RvcHBl'\"</Arguments></Command></BeforeUninstall>" +
            $"<InstalledAdditionalItems><Shortcut Path=\"{shortcut}\" /></InstalledAdditionalItems>");
        var progress = new Collect();

        await Uninstall(info, root, progress);

        Assert.Equal(root, File.ReadAllText(ran).Trim());
        Assert.False(Directory.Exists(root));
        Assert.False(File.Exists(shortcut));
        // A fresh InvocationInfo reads targets.xml again, so the target has to be gone on disk.
        Assert.Null(new InvocationInfo(new CliParser(new[] { "--target-config=" + tmp.TargetsPath }), false).TargetConfiguration!.Targets?.SingleOrDefault());
        Assert.Contains("Stoppe", progress.Texts);
        Assert.Equal("Fertig.", progress.Texts.Last());
    }

    [Fact]
    public async Task AnEmptySubfolderGoesWithTheFolder()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var (info, root) = Installed(tmp, "");
        // The folder is listed nowhere among the installed files and still must not keep the root
        // alive.
        Directory.CreateDirectory(Path.Combine(root, "logs"));

        await Uninstall(info, root);

        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task AFileLeftByTheUserKeepsTheFolderAndItsMarker()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var (info, root) = Installed(tmp, "");
        tmp.Write("app/notes.txt", "mine");

        await Uninstall(info, root);

        // Only the user's file may stay beside the marker, and the marker stays because the folder
        // stays.
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Where(n => n != VerctlManagedMarker.FileName));
        Assert.True(VerctlManagedMarker.IsMarked(root, "Next-Server"));
    }

    [Fact]
    public async Task AFailingCommandStopsTheUninstallUnlessItMayFailSilently()
    {
        using var tmp = new ApplicationManagementTestFolder();
        // The first command exits 3 but may fail silently; the second exits 4 and has to stop
        // everything, so its code shows in the message and no file is removed.
        var (info, root) = Installed(tmp,
            "<BeforeUninstall><Command><Path>/bin/sh</Path><Arguments>-c \"exit 3\"</Arguments><FailSilently>true</FailSilently></Command>" +
            "<Command><Path>/bin/sh</Path><Arguments>-c \"exit 4\"</Arguments></Command></BeforeUninstall>");

        var ex = await Assert.ThrowsAsync<ApplicationManagementException>(() => Uninstall(info, root));

        Assert.Contains("4", ex.Message);
        Assert.True(File.Exists(Path.Combine(root, "bin/server.dll")));
    }

    [Fact]
    public void AnApplicationWithoutVersionInfoCannotBeUninstalled()
    {
        using var tmp = new ApplicationManagementTestFolder();
        var root = tmp.App("app", "Next-Server");
        var info = new InvocationInfo(new CliParser(new[] { "--target-config=" + tmp.TargetsPath }), false);

        // Refused when constructed: there is no versionInfo.xml to say what to remove.
        var ex = Assert.Throws<ApplicationManagementException>(() => new Uninstaller(info, new RequestFlags(null), new Application(root)));

        Assert.Equal(ErrorCode.InvalidVersionInfo, ex.Code);
    }
}
