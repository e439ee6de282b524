/*
 * Checks helpers for log files, collecting database files, formatting, and turning setting text
 * into typed values. Each test works in its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Text;
using Quanedex.Common;
using Xunit;

namespace Backend.Tests.Settings;

public sealed class UtilityTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "utility-test-" + Guid.NewGuid().ToString("N"));

    public UtilityTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void LogFile_AppendsLatin1LinesWithTimestamps()
    {
        var file = Path.Combine(_dir, "log.txt");
        var log = new DLogFile(file);
        log.WriteLine("Übertragung gestartet");
        log.Close();
        // Opening the same file again adds to it instead of replacing it, so the file ends with
        // two lines.
        log = new DLogFile(file);
        log.WriteLine("fertig");
        log.Close();

        var lines = File.ReadAllLines(file, Encoding.GetEncoding("ISO-8859-1"));
        Assert.Equal(2, lines.Length);
        // Each line starts with two-digit date and time fields, then " : ", then the text, written
        // in Latin-1 so the Ü reads back as written.
        Assert.Matches(@"^\d\d\.\d\d\.\d\d, \d\d:\d\d:\d\d : Übertragung gestartet$", lines[0]);
        Assert.EndsWith(" : fertig", lines[1]);
    }

    [Fact]
    public void DatabaseFiles_AreCollectedAndTheirVersionFound()
    {
        foreach (var name in new[] { "office.fdb", "lohn0001.mdb", "notiz.txt", "office-convert-1.log" })
            File.WriteAllText(Path.Combine(_dir, name), "1234");
        var files = new DFileCollection();

        // Three of the four files are collected, and each holds four bytes, which gives the total
        // of 12.
        Assert.True(files.AddDynDbs(_dir, false));
        Assert.Equal(3, files.Count);
        Assert.Equal(3, files.DataDirVersion);
        Assert.Equal(12, files.Filesize);
        // The version depends on which office files are present. The tests expect 5 for .mdf with
        // .fdb, 1 as soon as a .mdb is present, and 4 for a .fbk on its own.
        Assert.Equal(5, DFileCollection.GetDataDirectoryVersion(new[] { "office.mdf", "office.fdb" }));
        Assert.Equal(1, DFileCollection.GetDataDirectoryVersion(new[] { "office.fdb", "office.fdb.update", "office.mdb" }));
        Assert.Equal(4, DFileCollection.GetDataDirectoryVersion(new[] { "office.fbk" }));
    }

    [Fact]
    public void Formats_ClampAndRound()
    {
        // Sizes round down to whole units: 1.5 GB shows as "1 GB" and 1000 bytes as "0 MB".
        // ToString limits 15 to the range 1 to 10.
        Assert.Equal("1 GB", DFormat.ToFileSize(3L * 1024 * 1024 * 1024 / 2));
        Assert.Equal("0 MB", DFormat.ToFileSize(1000));
        Assert.Equal("10", DFormat.ToString("15", 1, 10));
        Assert.Equal(-2, DFormat.ToInt(DFormat.ToByteArray(-2)));
        // The replacement text is used as given, even if it is itself an invalid character.
        // AddDirSeparator adds nothing when the path already ends in a separator.
        Assert.Equal("a_b_c", DFile.ReplaceInvalidFilenameChars("a/b\0c", "_"));
        Assert.Equal("a/b", DFile.ReplaceInvalidFilenameChars("a/b", "/"));
        Assert.Equal("a/", DFile.AddDirSeparator("a/"));
    }

    [Fact]
    public void SettingText_IsConvertedToTheSettingsType()
    {
        // Flag names are matched without regard to case, and spaces around "|" are allowed.
        Assert.Equal(FileAttributes.ReadOnly | FileAttributes.Hidden, DConfiguration.ConvertToTargetType("readonly| Hidden", typeof(FileAttributes)));
        // Empty text gives 0 for a nullable int, while null stays null. Byte arrays are read as
        // Base64, and a type with no conversion throws NotSupportedException.
        Assert.Equal(0, DConfiguration.ConvertToTargetType("", typeof(int?)));
        Assert.Null(DConfiguration.ConvertToTargetType(null, typeof(int?)));
        Assert.Equal(new byte[] { 1, 2 }, DConfiguration.ConvertToTargetType("AQI=", typeof(byte[])));
        Assert.Throws<NotSupportedException>(() => DConfiguration.ConvertToTargetType("1.2", typeof(Version)));
    }
}
