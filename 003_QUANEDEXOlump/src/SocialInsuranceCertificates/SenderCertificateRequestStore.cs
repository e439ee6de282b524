/*
 * Keeps the sender's certificate applications as certificate store entries in the database.
 * AddPending saves a CsrInfo entry, then has the manager write its backup. Load reads the current
 * sender's Certificate entries that carry a PKCS#10 request. Complete matches a received
 * certificate to a request by the hash of its public key, packs it with the stored private key and
 * the chain into a PKCS#12, and makes that entry the active one. Cancel marks the entry Expired.
 * Each write opens its own session and transaction and commits once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eve.Crypt;
using Eve.Exception;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Quanedex.Common.Database;
using Quanedex.Common.OSTC;
using Quanedex.Entities;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    public interface ISenderCertificateRequestStore
    {
        IEnumerable<SenderCertificateRequest> Load();

        SenderCertificateRequest AddPending(SenderCertificateApplication application);

        void Cancel(SenderCertificateRequest request);

        void Complete(SenderCertificateRequest request, X509Certificate2Collection certificates);

        void Complete(SenderCertificateRequest request, X509Certificate2 certificate, X509Certificate2Collection chain);
    }

    /// <summary>
    /// The current sender's applications in the certificate store: a pending application is a
    /// CsrInfo entry with its request, key and password; completing it stores the certificate with
    /// that key as PKCS#12 and makes the entry the active certificate.
    /// </summary>
    public class DefaultSenderCertificateRequestStore : ISenderCertificateRequestStore
    {
        private readonly IDatabase _database;
        private readonly ISenderInformationAccessor _senderInformationAccessor;

        public DefaultSenderCertificateRequestStore(IDatabase database, ISenderInformationAccessor senderInformationAccessor)
        {
            _database = database;
            _senderInformationAccessor = senderInformationAccessor;
        }

        public IEnumerable<SenderCertificateRequest> Load()
        {
            var sender = _senderInformationAccessor.Load().Sender;
            // When the current Mandant has no sender there is nothing to load, and the result is
            // empty.
            if (sender == null)
                return Enumerable.Empty<SenderCertificateRequest>();
            using (var session = _database.SessionFactory.OpenSession())
            {
                // Entries without a P10 request are skipped, so certificates stored without an
                // application never appear. ToList runs the query before the session is disposed.
                return CertStoreDatabase.LoadCerts(session, sender, CertStoreEntryType.Certificate)
                    .Select(x => x.CertStoreEntry)
                    .Where(x => x.CertStoreP10 != null)
                    .Select(x => new SenderCertificateRequest(x))
                    .ToList();
            }
        }

        public SenderCertificateRequest AddPending(SenderCertificateApplication application)
        {
            var entry = CertStoreDatabase.CreateCert(_senderInformationAccessor.Load().Sender, CertStoreEntryType.Certificate, EveCertStoreStatus.CsrInfo);
            entry.CertStoreP10 = application.CertificateRequest;
            entry.CertStoreKey = application.PrivateKey;
            entry.CertStorePwd = application.Password;
            entry.CertStoreOrderId = application.OrderId;
            // The entry is committed before the SenderCertificateRequest is built from it and
            // before the backup is written. If writing the backup throws, the entry stays in the
            // database.
            using (var session = _database.SessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                session.Save(entry);
                transaction.Commit();
            }

            var request = new SenderCertificateRequest(entry);
            DefaultSenderCertificateRequestManager.SaveBackup(application, request.RequestId);
            return request;
        }

        public void Cancel(SenderCertificateRequest request)
        {
            using (var session = _database.SessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // The entry is not deleted. Its status becomes Expired, which
                // SenderCertificateRequest reports as Cancelled because every status other than
                // CsrInfo and Active maps to Cancelled.
                session.Get<EveCertStore>(request.Id).Status = EveCertStoreStatus.Expired;
                transaction.Commit();
            }
        }

        /// <summary>Completes the request with the certificate for its key out of the given ones; the others are its chain.</summary>
        public void Complete(SenderCertificateRequest request, X509Certificate2Collection certificates)
        {
            var all = certificates.Cast<X509Certificate2>().ToList();
            // The own certificate is the one whose public key hash equals RequestId. For a
            // response of leaf, intermediate and root, the leaf matches and the other two become
            // the chain. If none matches, a CertStoreException is thrown before anything is
            // stored.
            var certificate = all.FirstOrDefault(x => PublicKeyHash(x) == request.RequestId)
                ?? throw new CertStoreException("Die Zertifikatsantwort enthält kein Zertifikat zur Zertifikatsanforderung.");
            var chain = new X509Certificate2Collection(all.Where(x => x != certificate).ToArray());
            Complete(request, certificate, chain);
        }

        /// <summary>
        /// Stores the certificate with the request's private key and its chain as PKCS#12 under the
        /// request's password. The entry becomes the active certificate; the sender's previous
        /// active certificate expires.
        /// </summary>
        public void Complete(SenderCertificateRequest request, X509Certificate2 certificate, X509Certificate2Collection chain)
        {
            // The hash is checked again here, so this overload, when called directly, never pairs
            // a foreign certificate with this request's private key.
            if (PublicKeyHash(certificate) != request.RequestId)
                throw new CertStoreException("Das Zertifikat gehört nicht zur Zertifikatsanforderung.");

            using (var session = _database.SessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                var entry = session.Get<EveCertStore>(request.Id);
                var password = CertStoreDatabase.DecryptPassword(entry.CertStorePwd);
                // The decrypted password opens the stored PEM key. Single throws unless exactly
                // one private key is found.
                var key = PfxData.ReadPrivateKeys(entry.CertStoreKey, password).Single();

                var store = new Pkcs12StoreBuilder().Build();
                var certificates = new[] { certificate }.Concat(chain.Cast<X509Certificate2>())
                    .Select(x => new X509CertificateEntry(DotNetUtilities.FromX509Certificate(x))).ToArray();
                // The alias is CertStoreBn, or "certificate" when that is null. The own
                // certificate comes first in the array, followed by the chain.
                store.SetKeyEntry(entry.CertStoreBn ?? "certificate", new AsymmetricKeyEntry(key), certificates);
                var pfx = new MemoryStream();
                // The PKCS#12 is protected with the same password that protected the key, so
                // reading the blob later needs only the stored password.
                store.Save(pfx, CertStoreDatabase.ToString(password).ToCharArray(), new SecureRandom());

                // Every Certificate entry of this sender that is currently Active becomes Expired
                // in the same transaction. The completed entry is still CsrInfo at this point, so
                // the loop leaves it alone.
                foreach (var active in CertStoreDatabase.LoadCerts(session, entry.Absender, CertStoreEntryType.Certificate)
                             .Select(x => x.CertStoreEntry).Where(x => x.Status == EveCertStoreStatus.Active))
                    active.Status = EveCertStoreStatus.Expired;

                entry.CertStoreBlob = pfx.ToArray();
                entry.Status = EveCertStoreStatus.Active;
                transaction.Commit();
            }
        }

        /// <summary>
        /// The cast to RsaKeyParameters means a certificate with a non-RSA key throws
        /// InvalidCastException. The result is compared with RequestId, which OSTCUtils derives
        /// from the request's public key.
        /// </summary>
        private static string PublicKeyHash(X509Certificate2 certificate)
        {
            return OSTCUtils.CalculatePublicKeyHash((RsaKeyParameters)DotNetUtilities.FromX509Certificate(certificate).GetPublicKey());
        }
    }
}
