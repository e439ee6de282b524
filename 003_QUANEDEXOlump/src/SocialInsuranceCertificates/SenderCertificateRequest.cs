using System.Runtime.Serialization;
using Quanedex.Common.OSTC;
using Quanedex.Entities;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    public enum SenderCertificateRequestStatus
    {
        Pending,
        Completed,
        Cancelled
    }

    /// <summary>
    /// A certificate application of the sender: an entry of the certificate store that holds a
    /// PKCS#10 request. Pending while the entry is a CsrInfo, completed once it is the active
    /// certificate.
    /// </summary>
    public class SenderCertificateRequest
    {
        private readonly byte[] _certificateRequest;

        internal SenderCertificateRequest(EveCertStore entry)
        {
            Id = entry.CertStoreId;
            RequestId = OSTCUtils.GetSha256HashCodeFromP10(entry.CertStoreP10);
            RawOrderId = entry.CertStoreOrderId;
            Status = entry.Status == EveCertStoreStatus.CsrInfo ? SenderCertificateRequestStatus.Pending
                : entry.Status == EveCertStoreStatus.Active ? SenderCertificateRequestStatus.Completed
                : SenderCertificateRequestStatus.Cancelled;
            _certificateRequest = entry.CertStoreP10;
        }

        /// <summary>The id of the certificate store entry.</summary>
        public int Id { get; }

        /// <summary>The hash of the request's public key; the same application keeps it.</summary>
        public string RequestId { get; }

        /// <summary>The trust centre's order number: two letters and a number.</summary>
        public string RawOrderId { get; }

        public SenderCertificateRequestStatus Status { get; }

        /// <summary>The application as it goes to the trust centre.</summary>
        public OSTCSentApplication GetRequestInfo(AbsenderOnlineversand sender)
        {
            return new OSTCSentApplication
            {
                SenderId = SenderId.FromId(sender.Betriebsnummer),
                CertificateRequest = _certificateRequest,
                Hash = RequestId,
                OrderId = RawOrderId
            };
        }
    }

    /// <summary>
    /// An application with what belongs to it: the PKCS#10 request, its private key (PEM, encrypted
    /// with the certificate password), that password as the certificate store keeps it, and the
    /// trust centre's order number.
    /// </summary>
    [DataContract]
    public class SenderCertificateApplication
    {
        [DataMember] public string Betriebsnummer { get; set; }
        [DataMember] public string OrderId { get; set; }
        [DataMember] public byte[] CertificateRequest { get; set; }
        [DataMember] public byte[] PrivateKey { get; set; }
        [DataMember] public string Password { get; set; }
    }

    /// <summary>The content of a backup file Antrag.json.</summary>
    [DataContract]
    public class SenderCertificateRequestBackup
    {
        [DataMember] public SenderCertificateApplication Application { get; set; }
    }
}
