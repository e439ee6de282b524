using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace Quanedex.Common.OSTC
{
    public static class OSTCUtils
    {
        /// <summary>
        /// The hash of the public key of a PKCS#10 request, as the trust centre shows it.
        /// </summary>
        public static string GetSha256HashCodeFromP10(byte[] p10)
        {
            return CalculatePublicKeyHash((RsaKeyParameters)new Pkcs10CertificationRequest(p10).GetPublicKey());
        }

        /// <summary>
        /// SHA-256 over the DER-encoded public key info, as upper-case hex.
        /// </summary>
        public static string CalculatePublicKeyHash(RsaKeyParameters publicKey)
        {
            var keyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);
            return Hex.ToHexString(DigestUtilities.CalculateDigest("SHA-256", keyInfo.GetDerEncoded())).ToUpperInvariant();
        }
    }
}
