/*
 * Checks the license data store set up by the program's services against machine-scoped isolated
 * storage, and the counters for unlicensed use against the settings folders. Because the machine
 * store outlives the test, the first test copies any existing license file first and, in finally,
 * either writes it back or deletes the file it created. The second test increments the counters
 * and reads them back after SetUp, also through the application settings.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Policy;
using Backend.Tests.Settings;
using Microsoft.Extensions.DependencyInjection;
using Quanedex.Common;
using Quanedex.Common.License;
using Quanedex.LicenseInformation;
using Xunit;

namespace Backend.Tests;

public class LicenseTests
{
    [Fact]
    public void LicenseFile_IsKeptInTheMachinesIsolatedStorage()
    {
        using var folders = new SettingsFolders();
        using var services = Program.SetUpServices();
        var store = services.GetRequiredService<ILicenseDataStore>();
        // Opened with Assembly and Machine scope and the CodeBase of the assembly defining
        // DefaultLicenseDataStore, so deleting license.txt here removes the file that the store
        // reads.
        using var machineStore = IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Machine, null,
            new Url(typeof(DefaultLicenseDataStore).Assembly.CodeBase));
        byte[]? before = null;
        if (store.FileExists())
        {
            using var existing = new MemoryStream();
            // The existing license is copied into memory before the test overwrites it.
            store.OpenRead().CopyTo(existing);
            before = existing.ToArray();
        }

        try
        {
            store.Write(new MemoryStream(new byte[] { 1, 2, 3 }));
            Assert.True(store.FileExists());
            // The cast holds only because OpenRead returns a MemoryStream here.
            using var read = (MemoryStream)store.OpenRead();
            Assert.Equal(new byte[] { 1, 2, 3 }, read.ToArray());

            // Create replaces a longer file completely.
            store.Write(new MemoryStream(new byte[] { 9 }));
            Assert.Equal(new byte[] { 9 }, ((MemoryStream)store.OpenRead()).ToArray());
            // Main with "/license" exits with 0 while the file holds one byte.
            Assert.Equal(0, Program.Main(new[] { "/license" }));

            machineStore.DeleteFile("license.txt");
            Assert.False(store.FileExists());
            // Once the file is gone, OpenRead returns null.
            Assert.Null(store.OpenRead());
        }
        finally
        {
            if (before != null)
                store.Write(new MemoryStream(before));
            else if (machineStore.FileExists("license.txt"))
                machineStore.DeleteFile("license.txt");
        }
    }

    [Fact]
    public void UnlicensedUse_IsCountedInTheSettings()
    {
        using var folders = new SettingsFolders();
        // Fresh settings start the count at 0: the first increment gives 1, and an increment by 2
        // gives 3.
        Assert.Equal(1, LicenseStatistics.IncrementUnlicensedSendCount());
        Assert.Equal(3, LicenseStatistics.IncrementUnlicensedSendCount(2));
        Assert.Equal(1, LicenseStatistics.IncrementUnlicensedPaymentCount());

        // After SetUp the counts still read 3 and 1, so they are kept in the settings and not only
        // in memory.
        folders.SetUp();
        Assert.Equal(3, LicenseStatistics.UnlicensedSendCount);
        Assert.Equal(1, LicenseStatistics.UnlicensedPaymentCount);
        // "/app/oluemp" and the application id Oluemp name the same place.
        Assert.Equal(3, DConfiguration.GetAppInt("Oluemp", "UnlicensedSendCount"));
    }
}
