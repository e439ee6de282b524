/*
 * Reads a sender's active certificate from the certificate store database. ActiveCertificate
 * resolves the current Mandant's sender through the accessor and hands it to GetActiveCertificate,
 * which loads the Active Certificate entry in its own session.
 */
using System.Security.Cryptography.X509Certificates;
using Eve.Crypt;
using Quanedex.Common.Database;
using Quanedex.Entities;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    /// <summary>The current sender's active certificate.</summary>
    public interface ISenderCertificates
    {
        X509Certificate2 ActiveCertificate { get; }

        bool HasActiveCertificate { get; }
    }

    /// <summary>The active certificate (with private key) of a sender.</summary>
    public interface ISenderCertificateStore
    {
        X509Certificate2 GetActiveCertificate(AbsenderOnlineversand sender);
    }

    /// <summary>
    /// The sender's certificates as the certificate store keeps them: the active entry of type
    /// Certificate that holds a certificate.
    /// </summary>
    public class DefaultSenderCertificates : ISenderCertificates, ISenderCertificateStore
    {
        private readonly IDatabase _database;
        private readonly ISenderInformationAccessor _senderInformationAccessor;

        public DefaultSenderCertificates(IDatabase database, ISenderInformationAccessor senderInformationAccessor)
        {
            _database = database;
            _senderInformationAccessor = senderInformationAccessor;
        }

        public X509Certificate2 ActiveCertificate
        {
            get
            {
                var sender = _senderInformationAccessor.Load().Sender;
                // When the current Mandant has no sender, the result is null and no database
                // session is opened.
                return sender == null ? null : GetActiveCertificate(sender);
            }
        }

        /// <summary>
        /// Each read loads the sender and the certificate again: one sender lookup and one database
        /// query per call, with no caching.
        /// </summary>
        public bool HasActiveCertificate => ActiveCertificate != null;

        public X509Certificate2 GetActiveCertificate(AbsenderOnlineversand sender)
        {
            using (var session = _database.SessionFactory.OpenSession())
            {
                var entry = CertStoreDatabase.LoadCert(session, sender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);
                // Both a missing Active entry and an Active entry without a blob give null.
                // CsrInfo entries of pending applications never qualify, because only Active is
                // loaded.
                return entry?.CertStoreBlob == null ? null : CertStoreDatabase.GetCertInfo(entry).Certificate;
            }
        }
    }
}
