/*
 * Loads a sender's certificates from its OstcCertStore once in the constructor and keeps them as a
 * fixed list; the first one is also the sender certificate, or null when the store has none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Quanedex.Oluemp.KomServer;

namespace Eve.Crypt
{
    /// <summary>The OSTC certificates of a sender, read once from its certificate store.</summary>
    public class OstcCertificates : IOstcCertificates
    {
        public OstcCertificates(OstcCertStore certStore)
        {
            DecryptionCertificates = certStore.GetCertificates(certStore.SenderId).ToList();
            SenderCertificate = DecryptionCertificates.FirstOrDefault();
        }

        public X509Certificate2 SenderCertificate { get; }

        public IReadOnlyCollection<X509Certificate2> DecryptionCertificates { get; }
    }
}
