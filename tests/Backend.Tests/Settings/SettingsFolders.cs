using System;
using System.IO;

namespace Backend.Tests.Settings;

/// <summary>
/// Temporary folders for the settings stores: the user's and the default global folder through
/// XDG_CONFIG_HOME/XDG_DATA_HOME, the global store named in a config.json; the start's set-up is run
/// with them. Everything is removed again on Dispose.
/// </summary>
internal sealed class SettingsFolders : IDisposable
{
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SettingsFolders(string configJson = "{}", params string[] args)
    {
        Root = Path.Combine(Path.GetTempPath(), "settings-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        ConfigFile = Path.Combine(Root, "config.json");
        File.WriteAllText(ConfigFile, configJson);
        SetUp(args);
    }

    public string Root { get; }

    public string ConfigFile { get; }

    public string UserStore => Path.Combine(Root, "config", "Quanedex", "Office", "settings.json");

    public string DefaultGlobalStore => Path.Combine(Root, "data", "Quanedex", "Office", "settings.json");

    public void SetUp(params string[] args) => Program.SetUp(args, ConfigFile);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(Root, true);
    }
}
