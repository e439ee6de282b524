/*
 * Runs the certificate page's jobs against a CertificateTestContext, which hands out services
 * through Get, opens database sessions and supplies the sender. Ordering goes through an
 * OSTCClient on ServerType.Test and keeps the application as a pending request in
 * ISenderCertificateRequestStore; fetching, importing or completing later marks requests Completed
 * or Cancelled and stores the certificate as the sender's active entry. Password changes work
 * directly on EveCertStore rows in a session. Jobs run as commands through
 * CertificateTestContext.Start, whose returned text the tests match.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Eve;
using Eve.Crypt;
using Eve.Exception;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Quanedex.Common.OSTC;
using Quanedex.Common.OSTC.V2_5;
using Quanedex.Entities;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;
using Xunit;

namespace Backend.Tests.Certificates;

/// <summary>The certificate page's jobs, run through the certificate services as the page runs them.</summary>
public class CertificateJobTests
{
    /// <summary>
    /// Builds a client on the test server whose certificate store combines the context's sender
    /// information, sender certificates and receiver certificates.
    /// </summary>
    private static OSTCClient NewClient(CertificateTestContext context) =>
        new OSTCClient(new DefaultOstcCertStore(context.Get<ISenderInformationAccessor>(), context.Get<ISenderCertificateStore>(), context.Get<IReceiverCertificates>()),
            ServerType.Test, OstcConfig.CredentialsV2_5, OSTCClientInfo.Default);

    /// <summary>The application wizard's part: order at the trust centre, keep the application as pending.</summary>
    private static async Task<SenderCertificateRequest> OrderAsync(CertificateTestContext context, string password)
    {
        // The application carries the PKCS#10 request and a private key protected by this
        // password.
        var application = CertificateTestContext.NewApplication(password);
        // The sent order carries the sender id, the request and a SHA-256 hash computed from the
        // request bytes.
        var sent = new OSTCSentApplication
        {
            SenderId = SenderId.FromId(application.Betriebsnummer),
            CertificateRequest = application.CertificateRequest,
            Hash = OSTCUtils.GetSha256HashCodeFromP10(application.CertificateRequest)
        };
        // OrderApplication sets OrderId on the sent object, which is copied to the application
        // before it is stored as pending.
        await NewClient(context).OrderApplication(sent);
        application.OrderId = sent.OrderId;
        return context.Get<ISenderCertificateRequestStore>().AddPending(application);
    }

    [Fact]
    public void ImportedP12_IsTheActiveCertificate_AndItsStatusIsRead()
    {
        using var context = new CertificateTestContext();
        var password = CertificateTestContext.Password("geheim");

        // ImportCertFile: the ITSG certificate of the file, stored as the sender's active certificate.
        var collection = new X509Certificate2Collection();
        // The password goes through CertStoreDatabase.ToString for the import; Exportable lets the
        // chosen certificate be re-exported with its key.
        collection.Import(CertificateTestContext.NewP12("geheim"), CertStoreDatabase.ToString(password), X509KeyStorageFlags.Exportable);
        // Only the certificate whose subject has OU=BN is kept, re-exported as a PFX under the
        // same password; First throws if the file lacks one.
        var blob = collection.Cast<X509Certificate2>().First(x => x.Subject.Contains("OU=BN")).Export(X509ContentType.Pfx, password);
        using (var session = context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var entry = CertStoreDatabase.CreateCert(context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);
            CertStoreDatabase.SaveP12(entry, session, blob, null, password);
            transaction.Commit();
        }

        // UpdateCertInfo: the status text's facts.
        using (var session = context.OpenSession())
        {
            var active = CertStoreDatabase.LoadCert(session, context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active, true);
            Assert.False(active.WasFixed);
            var info = CertStoreDatabase.GetCertInfo(active.CertStoreEntry);
            // The test expects an end 363 or 364 whole days ahead, as TimeSpan.Days truncates.
            Assert.InRange((info.EndDatum - DateTime.Now).Days, 363, 364);
            Assert.Equal("BN" + CertificateTestContext.Betriebsnummer, info.OuBetrNummer);
            // Importing a file creates no CSR-info entry for the sender.
            Assert.Null(CertStoreDatabase.LoadCert(session, context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.CsrInfo, false).CertStoreEntry);
        }
        Assert.True(context.Get<ISenderCertificates>().HasActiveCertificate);
        Assert.True(context.Get<ISenderCertificates>().ActiveCertificate.HasPrivateKey);
        Assert.Empty(context.Get<ISenderCertificateRequestManager>().GetPendingRequests());
        // The /certstatus job prints the active certificate's subject and end date.
        Assert.Matches("ActiveCertificate=.*OU=BN12345678.* valid until", CertificateTestContext.Start("/certstatus", 0));
    }

    [Fact]
    public void PasswordChange_ReencryptsCertificateAndKey()
    {
        using var context = new CertificateTestContext();
        var oldPassword = CertificateTestContext.Password("alt");
        var newPassword = CertificateTestContext.Password("neu");
        // The key saved with the entry is this application's, protected by the same "alt"
        // password.
        var application = CertificateTestContext.NewApplication("alt");
        int id;
        using (var session = context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var entry = CertStoreDatabase.CreateCert(context.Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);
            entry.CertStoreKey = application.PrivateKey;
            CertStoreDatabase.SaveP12(entry, session, CertificateTestContext.NewP12("alt"), application.CertificateRequest, oldPassword);
            transaction.Commit();
            // The id is read after the commit and used to reload the entry in later sessions.
            id = entry.CertStoreId;
        }
        // A pending request under the same password, so the loop below rewrites it as well.
        var pending = context.Get<ISenderCertificateRequestStore>().AddPending(CertificateTestContext.NewApplication("alt"));

        // ChangeCertificatePassword: ChangeCertEntryPassword, with the old password decrypted from the
        // active entry, for every entry of the sender stored with the same encrypted password.
        using (var session = context.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var encryptedPasswordOld = session.Get<EveCertStore>(id).CertStorePwd;
            var passwordOld = CertStoreDatabase.DecryptPassword(encryptedPasswordOld);
            // ToList fixes the set before the loop changes CertStorePwd, the field the query
            // filters on.
            foreach (var entry in session.Query<EveCertStore>().Where(x => x.CertStorePwd == encryptedPasswordOld && x.Absender == context.Sender).ToList())
            {
                // Entries without a certificate blob only get their key re-encrypted.
                if (entry.CertStoreBlob != null)
                    entry.CertStoreBlob = new X509Certificate2(entry.CertStoreBlob, passwordOld, X509KeyStorageFlags.Exportable).Export(X509ContentType.Pfx, newPassword);
                // The key is decrypted with the old password and must hold exactly one RSA key.
                var keys = BouncyCastleUtilities.GetRsaKeyPair(PfxData.CreateRsaParams(entry.CertStoreKey, passwordOld).Single());
                var pem = new System.IO.StringWriter();
                // The key is written as PEM under 3DES with "neu", the same text newPassword was
                // made from.
                new Org.BouncyCastle.OpenSsl.PemWriter(pem).WriteObject(keys.Private, "des-ede3-cbc", "neu".ToCharArray(), new Org.BouncyCastle.Security.SecureRandom());
                entry.CertStoreKey = System.Text.Encoding.ASCII.GetBytes(pem.ToString());
                entry.CertStorePwd = CertStoreDatabase.EncryptPassword(newPassword);
            }
            transaction.Commit();
        }

        using (var session = context.OpenSession())
        {
            var entry = session.Get<EveCertStore>(id);
            Assert.True(CertStoreDatabase.GetCertInfo(entry).Certificate.HasPrivateKey);
            // The old password must no longer open the key; ToList forces the parse.
            Assert.ThrowsAny<Exception>(() => PfxData.CreateRsaParams(entry.CertStoreKey, oldPassword).ToList());
            // Both the active entry and the pending request now carry "neu" and a key it opens.
            foreach (var changed in new[] { entry, session.Get<EveCertStore>(pending.Id) })
            {
                Assert.Equal("neu", CertStoreDatabase.ToString(CertStoreDatabase.DecryptPassword(changed.CertStorePwd)));
                Assert.Single(PfxData.CreateRsaParams(changed.CertStoreKey, newPassword));
            }
        }
    }

    [Fact]
    public async Task OrderedApplication_IsConfirmedAgain_IsFetched_AndBecomesTheActiveCertificate()
    {
        using var context = new CertificateTestContext();
        // Two orders under the same password leave two pending requests.
        var older = await OrderAsync(context, "geheim");
        var newer = await OrderAsync(context, "geheim");
        Assert.Equal(2, context.Get<ISenderCertificateRequestManager>().GetPendingRequests().Count);

        // A repeated order recomputes the hash from the stored request and keeps the order number.
        var sender = context.Get<ISenderInformationAccessor>().Load().Sender;
        var application = newer.GetRequestInfo(sender);
        // This time the hash covers the request's RSA public key, not the request bytes hashed at
        // the first order.
        application.Hash = OSTCUtils.CalculatePublicKeyHash((RsaKeyParameters)new Pkcs10CertificationRequest(application.CertificateRequest).GetPublicKey());
        await NewClient(context).OrderApplication(application);
        Assert.Equal(newer.RawOrderId, application.OrderId);

        // Fetching takes the newer request, stores its certificate as active, and cancels the
        // older one.
        Assert.Contains(newer.RawOrderId + ": certificate stored as the active certificate", CertificateTestContext.Start("/certfetch", 0));

        var requests = context.Get<ISenderCertificateRequestStore>().Load().ToList();
        Assert.Equal(SenderCertificateRequestStatus.Completed, requests.Single(x => x.Id == newer.Id).Status);
        Assert.Equal(SenderCertificateRequestStatus.Cancelled, requests.Single(x => x.Id == older.Id).Status);
        var active = context.Get<ISenderCertificates>().ActiveCertificate;
        Assert.True(active.HasPrivateKey);
        Assert.Contains("OU=BN" + CertificateTestContext.Betriebsnummer, active.Subject);
        // The second fetch finds nothing pending and is started with 1 instead of 0.
        Assert.Contains("No pending application", CertificateTestContext.Start("/certfetch", 1));
    }

    [Fact]
    public async Task CertificateFetch_WhileTheTrustCentreProcesses_LeavesTheRequestPending()
    {
        // holding: true makes the fetch find the application still being processed.
        using var context = new CertificateTestContext(holding: true);
        await OrderAsync(context, "geheim");

        // The output reports processing, the request stays pending and no active certificate is
        // stored.
        Assert.Contains("in Bearbeitung", CertificateTestContext.Start("/certfetch", 1));
        Assert.Single(context.Get<ISenderCertificateRequestManager>().GetPendingRequests());
        Assert.False(context.Get<ISenderCertificates>().HasActiveCertificate);
    }

    [Fact]
    public async Task SavedApplication_IsImportedAgain_AsTheOnePendingRequest()
    {
        using var context = new CertificateTestContext();
        var request = await OrderAsync(context, "geheim");
        var store = context.Get<ISenderCertificateRequestStore>();

        // ImportCertificateRequestFile with the backup that ordering left behind.
        var file = Path.Combine(DefaultSenderCertificateRequestManager.DefaultBackupPath, CertificateTestContext.Betriebsnummer + "_" + request.RawOrderId, "Antrag.json");
        // The list is loaded before the backup is added, so it holds only the earlier requests.
        var known = store.Load();
        var entry = store.AddPending(DefaultSenderCertificateRequestManager.LoadBackup(file).Application);
        // Earlier pending requests with the same RequestId are cancelled, leaving the imported one
        // as the single pending request.
        foreach (var pending in known.Where(x => x.Status == SenderCertificateRequestStatus.Pending).Where(x => x.RequestId == entry.RequestId).ToList())
            store.Cancel(pending);

        var imported = Assert.Single(context.Get<ISenderCertificateRequestManager>().GetPendingRequests());
        Assert.Equal(entry.Id, imported.Id);
        Assert.Equal(request.RequestId, imported.RequestId);
        Assert.Equal(request.RawOrderId, imported.RawOrderId);
        // The imported request keeps the order number, so fetching still finds the certificate.
        Assert.Contains("certificate stored", CertificateTestContext.Start("/certfetch", 0));
    }

    [Fact]
    public async Task CertificateFile_CompletesTheOnePendingRequest()
    {
        using var context = new CertificateTestContext();
        var request = await OrderAsync(context, "geheim");
        // Downloading the certificate directly doesn't change the request; it stays pending until
        // Complete.
        var received = await NewClient(context).DownloadCertificate(request.GetRequestInfo(context.Sender));

        // A certificate for another key is refused and the request stays open.
        var pending = context.Get<ISenderCertificateRequestManager>().GetPendingRequests().SingleOrDefault();
        var other = new X509Certificate2Collection();
        other.Import(CertificateTestContext.NewP12("x"), "x", X509KeyStorageFlags.Exportable);
        Assert.Throws<CertStoreException>(() => context.Get<ISenderCertificateRequestStore>().Complete(pending, other));
        Assert.Single(context.Get<ISenderCertificateRequestManager>().GetPendingRequests());

        // ImportP7C: the file's certificates (Mono reads one certificate per file).
        var certs = new X509Certificate2Collection();
        certs.Import(received.Certificate);
        // Completing with the matching certificate turns the same row into the sender's active
        // entry, with a private key.
        context.Get<ISenderCertificateRequestStore>().Complete(pending, certs);

        Assert.Empty(context.Get<ISenderCertificateRequestManager>().GetPendingRequests());
        using var session = context.OpenSession();
        var entry = session.Get<EveCertStore>(pending.Id);
        Assert.Equal(EveCertStoreStatus.Active, entry.Status);
        Assert.True(CertStoreDatabase.GetCertInfo(entry).Certificate.HasPrivateKey);
    }

    [Fact]
    public void ReceiverCertificates_AreRefreshedWhenNoneIsValid()
    {
        using var context = new CertificateTestContext();
        var store = context.Get<IReceiverCertificatesStore>();
        var now = DateTime.UtcNow;
        // A fresh context holds no valid receiving-office certificate.
        Assert.Equal(ReceiverCertificateStatus.MissingValidReceiverOfficeCertificate, store.CheckStatus(now));

        var output = CertificateTestContext.Start("/receivercerts", 0);

        // The job fetches two certificates and reports Okay afterwards.
        Assert.Contains("2 receiving office certificates fetched", output);
        Assert.Contains("Status=Okay", output);
        Assert.Equal(ReceiverCertificateStatus.Okay, store.CheckStatus(now));
        // A second run fetches none while valid certificates exist.
        Assert.DoesNotContain("fetched", CertificateTestContext.Start("/receivercerts", 0));
        // Two years on, no fetched certificate is valid any more.
        Assert.Equal(ReceiverCertificateStatus.MissingValidReceiverOfficeCertificate, store.CheckStatus(now.AddYears(2)));
        using var session = context.OpenSession();
        // The fetched certificates are stored as EveAnnahmeAgv rows, one with this OU in its
        // subject.
        Assert.Contains(session.Query<EveAnnahmeAgv>().ToList(), x => x.GetCert().Subject.Contains("OU=BN19878051"));
    }
}
