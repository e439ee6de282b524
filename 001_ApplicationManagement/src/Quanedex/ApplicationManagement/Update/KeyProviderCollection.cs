/*
 * Holds factories for RSA public keys that subclasses register, and makes a fresh key from each
 * factory every time the collection is enumerated. RsaUtils takes the RSA public key out of a
 * certificate, or throws a SecurityViolation when there is none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quanedex.ApplicationManagement.Update
{
    /// <summary>
    /// The RSA keys a signature is checked against. Each key is made only when the collection is
    /// walked.
    /// </summary>
    public abstract class KeyProviderCollection : IEnumerable<RSA>
    {
        readonly List<Func<RSA>> _providers = new List<Func<RSA>>();

        protected void Add(Func<RSA> provider)
        {
            _providers.Add(provider);
        }

        public IEnumerator<RSA> GetEnumerator()
        {
            // Enumerating twice calls each factory twice, and a factory that throws ends the walk
            // at that key.
            foreach (var provider in _providers)
                yield return provider();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class RsaUtils
    {
        public static RSA GetRsa(X509Certificate2 certificate)
        {
            return certificate.GetRSAPublicKey()
                ?? throw new ApplicationManagementException(ErrorCode.SecurityViolation, "Das Zertifikat enthält keinen RSA-Schlüssel");
        }
    }
}
