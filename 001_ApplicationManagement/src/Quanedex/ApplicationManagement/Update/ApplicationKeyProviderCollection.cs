/*
 * Fills a key provider collection from the application's ValidAuthorities, adding one deferred
 * provider per certificate byte array. Each provider builds an X509 certificate from its bytes and
 * gets an RSA key only when invoked.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Quanedex.ApplicationManagement.Configuration;

namespace Quanedex.ApplicationManagement.Update
{
    public class ApplicationKeyProviderCollection : KeyProviderCollection
    {
        public ApplicationKeyProviderCollection(ApplicationType application)
        {
            foreach (var authority in application.ValidAuthorities)
                Add(() => ProvideKey(authority));
        }

        private RSA ProvideKey(byte[] authority)
        {
            return RsaUtils.GetRsa(new X509Certificate2(authority));
        }
    }
}
