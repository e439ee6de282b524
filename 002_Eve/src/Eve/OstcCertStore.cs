using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eve.Crypt;
using NHibernate;
using NHibernate.Linq;
using Quanedex.Common.OSTC;
using Quanedex.Entities;

namespace Eve
{
    /// <summary>
    /// The sender's certificates issued by the ITSG trust centre (OSTC), read from the certificate
    /// store (entries of type <see cref="CertStoreEntryType.Certificate"/>).
    /// </summary>
    public class OstcCertStore
    {
        private readonly ISession _session;
        private readonly AbsenderOnlineversand _absender;

        public OstcCertStore(ISession session, Mandant mandant) : this(session, mandant.Absender)
        {
        }

        public OstcCertStore(ISession session, AbsenderOnlineversand absender)
        {
            _session = session;
            _absender = absender;
        }

        public SenderId SenderId => SenderId.FromId(_absender?.Betriebsnummer);

        /// <summary>
        /// The certificates with private key of the sender, active ones first; expired ones stay
        /// usable for decrypting older replies.
        /// </summary>
        public IEnumerable<X509Certificate2> GetCertificates(SenderId senderId)
        {
            if (_absender == null || !Equals(senderId, SenderId))
                return Enumerable.Empty<X509Certificate2>();

            return CertStoreDatabase.LoadCerts(_session, _absender, CertStoreEntryType.Certificate)
                .Select(x => x.CertStoreEntry)
                .Where(x => x.CertStoreBlob != null && (x.Status == EveCertStoreStatus.Active || x.Status == EveCertStoreStatus.Expired))
                .OrderBy(x => x.Status == EveCertStoreStatus.Active ? 0 : 1)
                .SelectMany(Open)
                .ToList();
        }

        /// <summary>The sender's current certificate, or null.</summary>
        public X509Certificate2 GetCertificate(SenderId senderId)
        {
            return GetCertificates(senderId).FirstOrDefault();
        }

        /// <summary>
        /// The current certificate of a receiving office from the stored list of the receiving
        /// offices' certificates (its Betriebsnummer stands in the subject), or null.
        /// </summary>
        public X509Certificate2 GetCertificate(ReceiverId receiverId)
        {
            var now = System.DateTime.Now;
            return _session.Query<EveAnnahmeAgv>().ToList()
                .Select(x => x.GetCert())
                .Where(x => x.Subject.Contains(receiverId.Bnr) && x.NotBefore <= now && now <= x.NotAfter)
                .OrderByDescending(x => x.NotBefore)
                .FirstOrDefault();
        }

        private static IEnumerable<X509Certificate2> Open(EveCertStore entry)
        {
            var collection = new X509Certificate2Collection();
            collection.Import(entry.CertStoreBlob, CertStoreDatabase.ToString(CertStoreDatabase.DecryptPassword(entry.CertStorePwd)),
                X509KeyStorageFlags.Exportable);
            return collection.Cast<X509Certificate2>().Where(x => x.HasPrivateKey);
        }
    }
}
