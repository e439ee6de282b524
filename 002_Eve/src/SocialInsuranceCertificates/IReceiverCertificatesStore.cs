using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    public enum ReceiverCertificateStatus
    {
        Okay,
        MissingValidReceiverOfficeCertificate,
        MissingOfflineSocialInsuranceLookupTables
    }

    /// <summary>The receiving offices' certificates, as the program encrypts for them.</summary>
    public interface IReceiverCertificates
    {
    }

    /// <summary>The stored receiving offices' certificates and when they were last fetched.</summary>
    public interface IReceiverCertificatesStore : IReceiverCertificates
    {
        ReceiverCertificateStatus CheckStatus(DateTime utcNow);

        void Set(IEnumerable<X509Certificate2> certificates);

        void SetLastUpdate(DateTime utcNow);
    }
}
