using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Eve.Crypt
{
    /// <summary>The private keys kept as PEM text, encrypted with the certificate password.</summary>
    public static class PfxData
    {
        /// <summary>The RSA keys in the PEM text.</summary>
        public static IEnumerable<RSACryptoServiceProvider> CreateRsaParams(byte[] pemKey, SecureString password)
        {
            foreach (var key in ReadPrivateKeys(pemKey, password))
            {
                // A provider without a named key container: the key is not persisted.
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)key));
                yield return rsa;
            }
        }

        internal static IEnumerable<AsymmetricKeyParameter> ReadPrivateKeys(byte[] pemKey, SecureString password)
        {
            var reader = new PemReader(new StringReader(Encoding.ASCII.GetString(pemKey)), new PasswordFinder(password));
            object pemObject;
            while ((pemObject = reader.ReadObject()) != null)
            {
                if (pemObject is AsymmetricCipherKeyPair pair)
                    yield return pair.Private;
                else if (pemObject is AsymmetricKeyParameter { IsPrivate: true } key)
                    yield return key;
            }
        }

        private sealed class PasswordFinder : IPasswordFinder
        {
            private readonly SecureString _password;

            public PasswordFinder(SecureString password)
            {
                _password = password;
            }

            public char[] GetPassword() => CertStoreDatabase.ToString(_password).ToCharArray();
        }
    }
}
