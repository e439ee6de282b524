/*
 * Tests App.GetCertInfo, which reads serial number and end date from a P12 file with its password
 * or from a bare certificate, and the report lookup that picks a template folder by date. The
 * report test writes folders under Data/Reports beside the App assembly, with a unique group name
 * it deletes afterwards.
 */
using System;
using System.IO;
using Eve.Crypt;
using Eve.Exception;
using QUANEDEX.Olump;
using Quanedex.Entities;
using Xunit;

namespace Backend.Tests.Certificates;

/// <summary>The helpers of the front end's App class that need nothing from WPF.</summary>
public class CertificateAppTests
{
    [Fact]
    public void CertificateProperties_OfAP12File_OfItsPublicCertificate_AndOfAMissingEntry()
    {
        var sender = new AbsenderOnlineversand { Id = 1, Betriebsnummer = CertificateTestContext.Betriebsnummer };
        var p12 = CertificateTestContext.NewP12("geheim", toDays: 30);

        var info = App.GetCertInfo(sender, p12, CertificateTestContext.Password("geheim"));
        var fromPublic = App.GetCertInfo(sender, info.Certificate);

        // TimeSpan.Days truncates, so an end about 30 days ahead reads as 29, or 28 close to a day
        // boundary.
        Assert.InRange((info.EndDatum - DateTime.Now).Days, 28, 29);
        Assert.Equal(info.SerienNummer, fromPublic.SerienNummer);
        Assert.Equal(info.EndDatum, fromPublic.EndDatum);
        Assert.ThrowsAny<Exception>(() => App.GetCertInfo(sender, p12, CertificateTestContext.Password("falsch")));
        // A null store raises CertStoreException with this message rather than a null-reference
        // error.
        Assert.Equal("Zertifikat nicht hinterlegt.", Assert.Throws<CertStoreException>(() => App.GetCertInfo((EveCertStore)null)).Message);
    }

    [Fact]
    public void ReportTemplate_IsTakenFromTheNewestFolderUpToThePeriod_ThenFromTheGroupFolder()
    {
        var group = "test-" + Guid.NewGuid().ToString("N");
        var root = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location)!, "Data", "Reports", group);
        try
        {
            // The group root "", two year folders, a year-month folder and a non-date folder, each
            // holding a template whose text is its folder name.
            foreach (var folder in new[] { "", "2019", "2022", "202307", "alt" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                File.WriteAllText(Path.Combine(root, folder, "report.frx"), folder);
            }

            string Year(int year) => File.ReadAllText(App.GetReportForYear(year, group, "report.frx"));
            string Month(int year, int month) => File.ReadAllText(App.GetReportForMonth(new DateTime(year, month, 15), group, "report.frx"));
            // 2021 takes 2019 and 2023 takes 2022; 2018 precedes every dated folder and falls back
            // to the group root.
            Assert.Equal("2019", Year(2021));
            Assert.Equal("2022", Year(2023));
            Assert.Equal("", Year(2018));
            // By month, June 2023 comes before 202307 and takes 2022; August takes 202307.
            Assert.Equal("2022", Month(2023, 6));
            Assert.Equal("202307", Month(2023, 8));
            // A missing file or a missing group gives null rather than an exception.
            Assert.Null(App.GetReportForYear(2021, group, "missing.frx"));
            Assert.Null(App.GetReportForYear(2021, "missing-" + group, "report.frx"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
