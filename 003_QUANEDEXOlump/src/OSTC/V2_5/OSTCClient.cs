using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;

namespace Quanedex.Common.OSTC.V2_5
{
    /// <summary>
    /// Client of the trust centre's online service (OSTC): orders a certificate for an application
    /// and fetches the issued certificate. Requests and answers are JSON over HTTP; the address of
    /// each system comes from the settings (<see cref="Eve.OstcConfig"/>).
    /// </summary>
    public class OSTCClient
    {
        private readonly IOstcCertStore _certStore;
        private readonly Uri _serviceUri;
        private readonly ICredentials _credentials;
        private readonly OSTCClientInfo _clientInfo;

        public OSTCClient(IOstcCertStore certStore, ServerType serverType, ICredentials credentials, OSTCClientInfo clientInfo)
        {
            _certStore = certStore;
            _serviceUri = Eve.OstcConfig.GetServiceUri(serverType);
            _credentials = credentials;
            _clientInfo = clientInfo;
        }

        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// Sends the application; a repeated order keeps its order number. The sender's current
        /// certificate goes along, which makes it a follow-up application. The trust centre's order
        /// number is stored in the application.
        /// </summary>
        public async Task OrderApplication(OSTCSentApplication application)
        {
            var current = _certStore.GetSenderCertificate(application.SenderId);
            var answer = await PostAsync<OrderAnswer>("antrag", new Order
            {
                OrderId = application.OrderId,
                SenderId = application.SenderId.Id,
                CertificateRequest = Convert.ToBase64String(application.CertificateRequest),
                Hash = application.Hash,
                CurrentCertificate = current == null ? null : Convert.ToBase64String(current.RawData)
            });
            application.OrderId = answer.OrderId;
        }

        /// <summary>
        /// Fetches the certificate issued for the application. It must carry the application's key.
        /// </summary>
        public async Task<OSTCReceivedCertificate> DownloadCertificate(OSTCSentApplication application)
        {
            var answer = await PostAsync<CertificateAnswer>("zertifikat", new Order
            {
                OrderId = application.OrderId,
                SenderId = application.SenderId.Id,
                Hash = application.Hash
            });

            var certificate = Convert.FromBase64String(answer.Certificate);
            var publicKey = (RsaKeyParameters)new X509CertificateParser().ReadCertificate(certificate).GetPublicKey();
            if (OSTCUtils.CalculatePublicKeyHash(publicKey) != application.Hash)
                throw new OSTCException("Das gelieferte Zertifikat gehört nicht zum Schlüssel des Antrags.", "SchluesselFalsch");

            return new OSTCReceivedCertificate
            {
                Certificate = certificate,
                CertificateChain = Convert.FromBase64String(answer.Chain)
            };
        }

        private async Task<T> PostAsync<T>(string path, Order order)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_serviceUri, path));
            request.Method = "POST";
            request.ContentType = "application/json";
            request.UserAgent = _clientInfo.Product + "/" + _clientInfo.Version;
            request.Credentials = _credentials;
            if (Proxy != null)
                request.Proxy = Proxy;

            using (var body = await request.GetRequestStreamAsync())
                new DataContractJsonSerializer(typeof(Order)).WriteObject(body, order);

            try
            {
                using (var response = await request.GetResponseAsync())
                    return Read<T>(response);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                // The trust centre answers a refusal with its error code and text.
                using (errorResponse)
                {
                    var error = Read<ErrorAnswer>(errorResponse);
                    throw new OSTCException(error.Message ?? errorResponse.StatusDescription, error.ErrorCode);
                }
            }
        }

        private static T Read<T>(WebResponse response)
        {
            using (var stream = response.GetResponseStream())
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        [DataContract]
        private class Order
        {
            [DataMember(Name = "auftragsnummer", EmitDefaultValue = false)] public string OrderId;
            [DataMember(Name = "betriebsnummer")] public string SenderId;
            [DataMember(Name = "antrag", EmitDefaultValue = false)] public string CertificateRequest;
            [DataMember(Name = "hash")] public string Hash;
            [DataMember(Name = "zertifikat", EmitDefaultValue = false)] public string CurrentCertificate;
        }

        [DataContract]
        private class OrderAnswer
        {
            [DataMember(Name = "auftragsnummer")] public string OrderId;
        }

        [DataContract]
        private class CertificateAnswer
        {
            [DataMember(Name = "zertifikat")] public string Certificate;
            [DataMember(Name = "kette")] public string Chain;
        }

        [DataContract]
        private class ErrorAnswer
        {
            [DataMember(Name = "fehlercode")] public string ErrorCode;
            [DataMember(Name = "meldung")] public string Message;
        }
    }
}
