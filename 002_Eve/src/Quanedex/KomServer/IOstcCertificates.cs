using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Quanedex.Oluemp.KomServer
{
    /// <summary>The certificates a sender transfers with: its own (with private key) for signing and decrypting.</summary>
    public interface IOstcCertificates
    {
        X509Certificate2 SenderCertificate { get; }

        IReadOnlyCollection<X509Certificate2> DecryptionCertificates { get; }
    }

    /// <summary>Supplies the certificates of the current tenant.</summary>
    public interface IOstcCertificatesAccessor
    {
        IOstcCertificates GetOstcCertificates();
    }
}
