using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using NHibernate;
using Quanedex.Entities;

namespace Eve.Crypt
{
    /// <summary>An entry found in the store, and whether loading repaired the store.</summary>
    public class CertStoreEntryInfo
    {
        public CertStoreEntryInfo(EveCertStore certStoreEntry, bool wasFixed)
        {
            CertStoreEntry = certStoreEntry;
            WasFixed = wasFixed;
        }

        public EveCertStore CertStoreEntry { get; }

        public bool WasFixed { get; }
    }

    public static partial class CertStoreDatabase
    {
        /// <summary>
        /// The newest entry of the sender with this type and status. With <paramref name="fix"/>,
        /// older entries with the same status are set to expired, so one stays; the caller saves
        /// that when <see cref="CertStoreEntryInfo.WasFixed"/> is set.
        /// </summary>
        public static CertStoreEntryInfo LoadCert(ISession session, AbsenderOnlineversand absender, CertStoreEntryType type, EveCertStoreStatus status, bool fix)
        {
            var entries = LoadCerts(session, absender, type).Select(x => x.CertStoreEntry).Where(x => x.Status == status).ToList();
            var wasFixed = false;
            if (fix)
            {
                foreach (var older in entries.Skip(1))
                {
                    older.Status = EveCertStoreStatus.Expired;
                    session.Update(older);
                    wasFixed = true;
                }
            }
            return new CertStoreEntryInfo(entries.FirstOrDefault(), wasFixed);
        }

        /// <summary>A new, unsaved entry of the sender.</summary>
        public static EveCertStore CreateCert(AbsenderOnlineversand absender, CertStoreEntryType type, EveCertStoreStatus status)
        {
            return new EveCertStore
            {
                Absender = absender,
                CertStoreBn = absender?.Betriebsnummer,
                CertStoreType = ToString(type),
                Status = status
            };
        }

        /// <summary>Stores the PKCS#12 data with its PKCS#10 request and the password in the entry and saves it.</summary>
        public static void SaveP12(EveCertStore entry, ISession session, byte[] p12, byte[] p10, SecureString password)
        {
            entry.CertStoreBlob = p12;
            entry.CertStoreP10 = p10;
            entry.CertStorePwd = EncryptPassword(password);
            session.SaveOrUpdate(entry);
        }

        /// <summary>
        /// The properties of the entry's certificate: PKCS#12 data with the stored password, or a
        /// certificate without password. A pending application has no certificate yet; its
        /// properties stay empty.
        /// </summary>
        public static CertInfoPoco GetCertInfo(EveCertStore entry)
        {
            if (entry.CertStoreBlob == null)
                return new CertInfoPoco();

            var collection = new X509Certificate2Collection();
            if (entry.CertStorePwd == null)
                collection.Import(entry.CertStoreBlob);
            else
                collection.Import(entry.CertStoreBlob, ToString(DecryptPassword(entry.CertStorePwd)), X509KeyStorageFlags.Exportable);
            var certificate = collection.Cast<X509Certificate2>().FirstOrDefault(x => x.Subject.Contains("OU=BN")) ?? collection[0];
            return certificate.GetCertInfo();
        }
    }
}
