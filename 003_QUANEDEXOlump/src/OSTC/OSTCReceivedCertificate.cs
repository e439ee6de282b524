namespace Quanedex.Common.OSTC
{
    /// <summary>
    /// A certificate issued by the trust centre: the certificate (DER) and its issuer chain.
    /// </summary>
    public class OSTCReceivedCertificate
    {
        public byte[] Certificate { get; set; }

        public byte[] CertificateChain { get; set; }
    }
}
