using System;
using System.IO;

namespace Backend.Tests;

/// <summary>
/// A temporary folder for the application-management tests, with small writers for the files the
/// library reads.
/// </summary>
public sealed class ApplicationManagementTestFolder : IDisposable
{
    public ApplicationManagementTestFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public string TargetsPath => Path.Combine(Root, "targets.xml");

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// An application folder holding appInfo.xml; returns its root path.
    /// </summary>
    public string App(string folder, string name, string product = "product", string extra = "")
    {
        Write(Path.Combine(folder, "appInfo.xml"),
            $"<Application><Name>{name}</Name><Product>{product}</Product>{extra}</Application>");
        return Path.Combine(Root, folder);
    }

    public void Dispose()
    {
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }
}
