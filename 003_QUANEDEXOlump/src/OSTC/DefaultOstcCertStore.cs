using System.Security.Cryptography.X509Certificates;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;

namespace Quanedex.Common.OSTC
{
    /// <summary>The OSTC client's certificates from the program's certificate services.</summary>
    public class DefaultOstcCertStore : IOstcCertStore
    {
        private readonly ISenderInformationAccessor _senderInformationAccessor;
        private readonly ISenderCertificateStore _senderCertificateStore;

        public DefaultOstcCertStore(ISenderInformationAccessor senderInformationAccessor, ISenderCertificateStore senderCertificateStore, IReceiverCertificates receiverCertificates)
        {
            _senderInformationAccessor = senderInformationAccessor;
            _senderCertificateStore = senderCertificateStore;
        }

        /// <summary>The active certificate of the current sender, if it is the one asked for.</summary>
        public X509Certificate2 GetSenderCertificate(SenderId senderId)
        {
            var sender = _senderInformationAccessor.Load().Sender;
            return sender != null && sender.Betriebsnummer == senderId.Id ? _senderCertificateStore.GetActiveCertificate(sender) : null;
        }
    }
}
