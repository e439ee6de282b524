/*
 * Lists the sender's pending certificate applications and reads and writes their JSON backups.
 * GetPendingRequests filters what the request store loads. The request store calls SaveBackup
 * after saving an application, and LoadBackup reads such a file back with the same serializer
 * type.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Quanedex.Common;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    public interface ISenderCertificateRequestManager
    {
        IReadOnlyList<SenderCertificateRequest> GetPendingRequests();
    }

    /// <summary>
    /// The sender's open applications. Each application is also kept as a backup file Antrag.json
    /// in its own folder under <see cref="DefaultBackupPath"/>, from which it can be imported again.
    /// </summary>
    public class DefaultSenderCertificateRequestManager : ISenderCertificateRequestManager
    {
        private const string BackupFileName = "Antrag.json";

        private readonly ISenderCertificateRequestStore _store;

        public DefaultSenderCertificateRequestManager(ISenderCertificateRequestStore store)
        {
            _store = store;
        }

        public static string DefaultBackupPath => Path.Combine(DConfiguration.SysDbDir, "Zertifikatsantraege");

        public IReadOnlyList<SenderCertificateRequest> GetPendingRequests()
        {
            // The store yields entries of every status, so only Pending ones are kept. When there
            // is no sender the store yields nothing and this list is empty.
            return _store.Load().Where(x => x.Status == SenderCertificateRequestStatus.Pending).ToList();
        }

        public static SenderCertificateRequestBackup LoadBackup(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                return (SenderCertificateRequestBackup)new DataContractJsonSerializer(typeof(SenderCertificateRequestBackup)).ReadObject(stream);
        }

        /// <summary>Writes the backup of an application.</summary>
        internal static void SaveBackup(SenderCertificateApplication application, string requestId)
        {
            // The folder is named Betriebsnummer_OrderId. Without an order id it takes the first
            // 16 characters of the request id, e.g. "12345678_" followed by 16 hash characters.
            // File.Create overwrites an Antrag.json already in that folder, so saving the same
            // application again keeps only one file.
            var folder = Path.Combine(DefaultBackupPath, application.Betriebsnummer + "_" + (application.OrderId ?? requestId.Substring(0, 16)));
            Directory.CreateDirectory(folder);
            using (var stream = File.Create(Path.Combine(folder, BackupFileName)))
                new DataContractJsonSerializer(typeof(SenderCertificateRequestBackup)).WriteObject(stream, new SenderCertificateRequestBackup { Application = application });
        }
    }
}
