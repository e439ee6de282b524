using System.Security.Cryptography.X509Certificates;

namespace Quanedex.Common.OSTC
{
    /// <summary>
    /// The certificates an OSTC client works with: the sender's current certificate, which makes an
    /// application a follow-up application.
    /// </summary>
    public interface IOstcCertStore
    {
        X509Certificate2 GetSenderCertificate(SenderId senderId);
    }
}
