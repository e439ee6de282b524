namespace Quanedex.Common.OSTC
{
    /// <summary>
    /// A certificate application as it is sent to the trust centre: the PKCS#10 request, the hash
    /// of its public key (which the applicant also hands in on paper) and the order number that the
    /// trust centre gave it.
    /// </summary>
    public class OSTCSentApplication
    {
        public SenderId SenderId { get; set; }

        public byte[] CertificateRequest { get; set; }

        public string Hash { get; set; }

        public string OrderId { get; set; }
    }
}
