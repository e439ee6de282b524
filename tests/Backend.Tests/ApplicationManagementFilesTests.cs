/*
 * Tests the application-management file helpers: cleanup of leftover temporary files, the folder
 * marker that names the managing application, the version metadata filter, key extraction from
 * trusted certificates, and the marker lines written to standard output. Each test builds its
 * input in a fresh ApplicationManagementTestFolder or in memory, calls one helper, and checks the
 * disk or the returned values. Two tests change the thread's culture or Console.Out and restore
 * them in finally blocks, so later tests see the originals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Quanedex.ApplicationManagement.Configuration;
using Quanedex.ApplicationManagement.Integration;
using Quanedex.ApplicationManagement.Ipc;
using Quanedex.ApplicationManagement.Update;
using Quanedex.ApplicationManagement.Verctl;
using Xunit;

namespace Backend.Tests;

public class ApplicationManagementFilesTests
{
    [Fact]
    public void CleanupRemovesTempFilesAndTheFoldersTheyLeaveEmpty()
    {
        using var tmp = new ApplicationManagementTestFolder();
        // Three files carry a .dvctl_tmp suffix; "gone" holds nothing else, while "sub" also holds
        // keep.txt, so only "gone" should end up empty.
        tmp.Write(".server.dll.dvctl_tmp1", "");
        tmp.Write("sub/.a.dvctl_tmp2", "");
        tmp.Write("sub/keep.txt", "");
        tmp.Write("gone/.b.dvctl_tmp3", "");
        tmp.Write("setup.InstallLog", "");

        // With false the install log stays; the run with true at the end also deletes it.
        new UpdateEngineCleanup(tmp.Root, false).Run();

        // Cutting Root plus one separator makes the paths relative, and sorting removes any
        // dependence on enumeration order.
        Assert.Equal(new[] { "setup.InstallLog", "sub/keep.txt" },
            Directory.GetFiles(tmp.Root, "*", SearchOption.AllDirectories).Select(p => p.Substring(tmp.Root.Length + 1)).OrderBy(p => p));
        Assert.False(Directory.Exists(Path.Combine(tmp.Root, "gone")));

        new UpdateEngineCleanup(tmp.Root, true).Run();
        Assert.False(File.Exists(Path.Combine(tmp.Root, "setup.InstallLog")));
    }

    [Fact]
    public void TheMarkerNamesTheOneApplicationThatManagesAFolder()
    {
        using var tmp = new ApplicationManagementTestFolder();

        // Mark returns true only when it writes a new marker; repeating it for the same name
        // returns false.
        Assert.True(VerctlManagedMarker.Mark(tmp.Root, "Next-Server"));
        Assert.False(VerctlManagedMarker.Mark(tmp.Root, "Next-Server"));
        Assert.True(VerctlManagedMarker.IsMarked(tmp.Root, "Next-Server"));
        // Names compare case-sensitively, so a different casing counts as not marked.
        Assert.False(VerctlManagedMarker.IsMarked(tmp.Root, "next-server"));

        VerctlManagedMarker.Unmark(tmp.Root);
        Assert.False(VerctlManagedMarker.IsMarked(tmp.Root, "Next-Server"));
    }

    /// <summary>
    /// Builds a filter with one condition on the key "version"; with no pairs the metadata list is
    /// empty, which is how the missing-value cases are made.
    /// </summary>
    static bool Includes(ValueFilterOperatorType op, string? filterValue, params (string key, string value)[] metadata) =>
        new MetadataFilter(new List<ValueFilterType> { new ValueFilterType { Key = "version", Operator = op, Value = filterValue } })
            .Includes(metadata.Select(m => new MetadataType { Key = m.key, Value = m.value }).ToList());

    [Fact]
    public void MetadataFilterComparesNumbersTheSameInEveryCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE uses a comma as its decimal separator, so only a culture-fixed parse reads 1.5 as
        // greater than 1.10 (that is 1.1); values compare as numbers, not as dotted version parts.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.True(Includes(ValueFilterOperatorType.GreaterThan, "1.10", ("version", "1.5")));
            Assert.False(Includes(ValueFilterOperatorType.LessThanOrEqual, "1.10", ("version", "1.5")));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void MetadataFilterTreatsMissingAndNonNumericValuesAsNoMatch()
    {
        // With no "version" entry NotEqual passes and Equal fails, so a missing value counts as
        // unequal.
        Assert.True(Includes(ValueFilterOperatorType.NotEqual, "2"));
        Assert.False(Includes(ValueFilterOperatorType.Equal, "2"));
        // "beta" isn't numeric, so a numeric operator gives no match instead of an error, while
        // Contains still compares the text.
        Assert.False(Includes(ValueFilterOperatorType.GreaterThanOrEqual, "1", ("version", "beta")));
        Assert.True(Includes(ValueFilterOperatorType.Contains, "et", ("version", "beta")));
        // Both conditions must hold: channel matches, but version 1 isn't greater than 2, so the
        // entry is excluded.
        var both = new MetadataFilter(new List<ValueFilterType>
        {
            new ValueFilterType { Key = "channel", Operator = ValueFilterOperatorType.Equal, Value = "beta" },
            new ValueFilterType { Key = "version", Operator = ValueFilterOperatorType.GreaterThan, Value = "2" },
        });
        Assert.False(both.Includes(new List<MetadataType> { new MetadataType { Key = "channel", Value = "beta" }, new MetadataType { Key = "version", Value = "1" } }));
    }

    /// <summary>
    /// Base64 text whose decoded bytes serve as the one trusted authority; the test below checks
    /// only its key's modulus length.
    /// </summary>
    const string Authority = "MIICBjCCAW+gAwIBAgIUNGZJNuC3lkfLfRGLfT0igMC6OTNqHDIXFpNRqqsFKGLDJEZkOEUZINBPM7ODAliFBkJfMVIDBFH2NEUZQUL5UQYpPyNfIWMjLWxPHbFwFcJnHDC3TIQ0YrSmMkFSXHNxRKHXYGLBBWqOWUJkQRTft2GmvT4eATWVMkITzkmGRDZSXWUYaH6SQVZFBxXQJEquJVqwpiv5ezVTml2WaQlece/imzf9CefKmo8VZD+BgtcG2855o21gu+PSg89Qfdr1pI4J0Jxu0azwNkVS2yISYAqWv/WQ5fWOkaBx2caWfH5Xc7K/I9MgJUPCwj1M8OfrF6R0byky0P7NwxQOTboL4I2BovisqkpJn4yRa9RgMiEWIMRlXqGAJM1PB6ItDfYKRQRQL4rIQWeX9uJN32r8IEv4np/o+VRmYiRCMDZAVHCYwZELZ7iGNIgT9hQV58u5FGw3pi/r+TAUAqUBGQBLBj8YCTRJHIA/ND2XYNjOZWo9MATVDpZTJ3OAAM0ROHJO22umrRUtliCR1liSeElETIYAqXdDNWPj+0SyRKvnjKestJgMUXMP++FddmRMYQNups/2VNfP0Go/shERamNjQIcay21RIrHV4DT5I2Svfwl7h/zDVvbKmjIehqrQADPczKhFLMrf82RRQzEpVWQOiJ0SIWSHESJtB8Mv";

    [Fact]
    public void KeyProviderGivesTheKeyOfEachTrustedCertificate()
    {
        var app = new ApplicationType { ValidAuthorities = { Convert.FromBase64String(Authority) } };

        var keys = new ApplicationKeyProviderCollection(app).ToList();

        // Single requires exactly one key, and a 128-byte modulus means a 1024-bit RSA key.
        Assert.Equal(128, keys.Single().ExportParameters(false).Modulus.Length);
    }

    [Fact]
    public void AMalformedCertificateFailsOnlyWhenItsKeyIsAskedFor()
    {
        var app = new ApplicationType { ValidAuthorities = { new byte[] { 1, 2, 3 } } };
        // Building the collection over bad bytes doesn't throw; the CryptographicException appears
        // only when ToList enumerates and parses the certificate.
        var keys = new ApplicationKeyProviderCollection(app);

        Assert.ThrowsAny<CryptographicException>(() => keys.ToList());
    }

    [Fact]
    public void ToolOutputWritesOneMarkerLineEach()
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The status holds a newline and a non-ASCII letter, so it must be encoded to stay on
            // one marker line and decode back unchanged.
            ToolOutput.SetStatus("Schritt 1\nÜbernahme");
            ToolOutput.RequireReboot();
            ToolOutput.CancelWithError("Fehler");
        }
        finally
        {
            Console.SetOut(console);
        }

        // RemoveEmptyEntries drops the empty piece after the last newline, leaving one line per
        // call.
        var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Equal("Schritt 1\nÜbernahme", Utf8SafeEncoding.Decode(lines[0].Substring("##dlverctl_set_status ".Length)));
        Assert.Equal("##dlverctl_require_reboot", lines[1]);
        Assert.Equal("Fehler", Utf8SafeEncoding.Decode(lines[2].Substring("##dlverctl_update_error ".Length)));
    }
}
