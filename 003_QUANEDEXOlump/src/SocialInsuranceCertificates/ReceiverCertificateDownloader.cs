/*
 * Downloads the receiving offices' certificates over HTTP and parses them out of PEM text. The one
 * method builds a URI under the trust centre's service address, taking the test system when
 * DConfiguration.SysOstcTest is set and production otherwise, then appending "annahmestellen/" and
 * the algorithm. It uses the configured proxy when there is one, reads the whole response as text
 * and turns each PEM block into an X509Certificate2.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Eve;
using Quanedex.Common;
using Quanedex.Common.OSTC;
using Quanedex.Communication;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    public static class CertificateStoreConstants
    {
        /// <summary>The list of the receiving offices' certificates signed with the newest algorithm.</summary>
        public const string SignatureLatest = "sha256";
    }

    public interface IReceiverCertificateDownloader
    {
        Task<IReadOnlyList<X509Certificate2>> DownloadReceiverCertificatesAsync(string algorithm, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Fetches the receiving offices' certificates from the trust centre (the system that
    /// <see cref="DConfiguration.SysOstcTest"/> chooses): a text of PEM certificates.
    /// </summary>
    public class DefaultReceiverCertificateDownloader : IReceiverCertificateDownloader
    {
        /// <summary>
        /// Singleline lets '.' match line breaks, so a base64 body spread over several lines is
        /// captured. The lazy '.*?' ends each match at the first END marker, giving one match per
        /// certificate instead of one match from the first BEGIN to the last END.
        /// </summary>
        private static readonly Regex PemCertificate = new Regex("-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);

        public async Task<IReadOnlyList<X509Certificate2>> DownloadReceiverCertificatesAsync(string algorithm, CancellationToken cancellationToken)
        {
            var serviceUri = OstcConfig.GetServiceUri(DConfiguration.SysOstcTest ? ServerType.Test : ServerType.Production);
            var request = (HttpWebRequest)WebRequest.Create(new System.Uri(serviceUri, "annahmestellen/" + algorithm));
            var proxy = ProxyConfiguration.CreateProxy();
            if (proxy != null)
                request.Proxy = proxy;

            string text;
            // Registering Abort on the token makes cancellation abort the pending request. The
            // registration is disposed once the text is read, so a later cancel no longer touches
            // the finished request.
            using (cancellationToken.Register(request.Abort))
            using (var response = await request.GetResponseAsync())
            using (var reader = new StreamReader(response.GetResponseStream()))
                text = await reader.ReadToEndAsync();

            var certificates = new List<X509Certificate2>();
            // Text outside the markers is ignored, and a response with no PEM block gives an empty
            // list. Convert.FromBase64String skips the line breaks inside the captured body.
            foreach (Match match in PemCertificate.Matches(text))
                certificates.Add(new X509Certificate2(System.Convert.FromBase64String(match.Groups[1].Value)));
            return certificates;
        }
    }
}
