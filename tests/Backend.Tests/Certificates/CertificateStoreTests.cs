/*
 * Saves two Active certificate entries and a pending application for one sender, then checks
 * across three sessions that loading the active certificate repairs the store. The repair keeps
 * the longer-valid entry, marks the other Expired and stays in place once committed. The
 * application entry holds only a PKCS#10 request, so it reports an end date in the past, and the
 * request manager lists it as the one pending request.
 */
using System;
using Eve.Crypt;
using Quanedex.Entities;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;
using Xunit;

namespace Backend.Tests.Certificates;

public class CertificateStoreTests
{
    [Fact]
    public void Status_KeepsTheNewestActiveEntry_AndAPendingApplicationHasNoCertificateYet()
    {
        using var context = new CertificateTestContext();
        var password = CertificateTestContext.Password("geheim");
        using (var session = context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            // Both entries are Active at once, the state the next load repairs; the 200-day one is
            // the one expected to survive.
            foreach (var days in new[] { 100, 200 })
                CertStoreDatabase.SaveP12(CertStoreDatabase.CreateCert(context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active),
                    session, CertificateTestContext.NewP12("geheim", toDays: days), null, password);
            var application = CertificateTestContext.NewApplication("geheim");
            var csr = CertStoreDatabase.CreateCert(context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.CsrInfo);
            csr.CertStoreP10 = application.CertificateRequest;
            session.Save(csr);
            transaction.Commit();
        }

        // UpdateCertInfo: loading the active entry repairs the store, and the repair is committed.
        using (var session = context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var active = CertStoreDatabase.LoadCert(session, context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active, true);
            Assert.True(active.WasFixed);
            // TimeSpan.Days truncates, so an end a little under 200 days away counts as 199; the
            // 100-day entry would fall far outside this range.
            Assert.InRange((CertStoreDatabase.GetCertInfo(active.CertStoreEntry).EndDatum - DateTime.Now).Days, 198, 199);
            var pending = CertStoreDatabase.LoadCert(session, context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.CsrInfo, false);
            Assert.False(pending.WasFixed);
            Assert.True(CertStoreDatabase.GetCertInfo(pending.CertStoreEntry).EndDatum < DateTime.Now);
            transaction.Commit();
        }

        using (var session = context.OpenSession())
        {
            // In a new session nothing is left to repair, and exactly one loaded entry, the
            // displaced one, now has status Expired.
            Assert.False(CertStoreDatabase.LoadCert(session, context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active, true).WasFixed);
            Assert.Single(CertStoreDatabase.LoadCerts(session, context.Sender, CertStoreEntryType.Certificate), x => x.CertStoreEntry.Status == EveCertStoreStatus.Expired);
        }
        Assert.Single(context.Get<ISenderCertificateRequestManager>().GetPendingRequests());
    }
}
