/*
 * Wraps an ERiC certificate from one of three sources and hides each source's PIN or password
 * behind delegates fixed in the constructor, so callers use the same Get/Create methods whatever
 * the source. The first constructor creates a new self-signed store in a fresh temp directory. The
 * second writes a stored PFX blob into a temp directory. The third opens a driver path and reads
 * its PIN from credentials. Dispose closes the certificate and deletes the temp directory, if
 * there is one.
 */
using System;
using System.IO;
using Quanedex.Elster.Eric;
using Quanedex.Entities;
using Eve.Crypt;

namespace Eve
{
    public class EveCertificateInfo : IDisposable
    {
        #region Constructors and Destructors

        public EveCertificateInfo(AbsenderOnlineversand absender)
        {
            // Each instance gets its own GUID-named folder, so parallel instances never share
            // files, and Dispose can delete the whole tree.
            _tempPath = NewTempPath();
            // Only this constructor sets the flag, because the certificate is generated on the fly
            // rather than loaded.
            IsTemporary = true;

            Zertifikat = CreateCertStore(absender, _tempPath).Open();

            // Every accessor uses the fixed default PIN that CreateCertStore used to create the
            // store; any other PIN would not open it.
            _getCryptoParameter = () => Zertifikat.CreateCryptoParameter(_ericDefaultPin);
            _getPublicKey = () => Zertifikat.CreateCryptoParameter(_ericDefaultPin).GetPublicKey();
            _getCertProps = () => Zertifikat.GetCertificateProperties(_ericDefaultPin);
            // Otto gets the store directory itself, not a file inside it.
            _createOttoZertifikat = otto => new OttoZertifikat(otto, _tempPath, _ericDefaultPin);
        }

        public EveCertificateInfo(EveCertStore certEntry)
        {
            _tempPath = NewTempPath();
            // The password is decrypted once here and captured by the delegates below.
            var password = GetPassword(certEntry);

            Zertifikat = Convert(certEntry, _tempPath, out string pfxPath);

            _getCryptoParameter = () => Zertifikat.CreateCryptoParameter(password);
            _getPublicKey = () => Zertifikat.CreateCryptoParameter(password).GetPublicKey();
            _getCertProps = () => Zertifikat.GetCertificateProperties(password);
            // Otto receives the written PFX file path, unlike the directory path given in the
            // first constructor.
            _createOttoZertifikat = otto => new OttoZertifikat(otto, pfxPath, password);
        }

        /// <summary>
        /// _tempPath stays null here, so Dispose deletes nothing for this source.
        /// </summary>
        public EveCertificateInfo(string driverPath, System.Net.ICredentials credentials)
        {
            Zertifikat = new EricZertifikatsspeicher(driverPath).Open();

            // The PIN is looked up on each call under the realm and auth type constants; a null
            // credentials object or a missing entry passes a null PIN.
            _getCryptoParameter = () => Zertifikat.CreateCryptoParameter(credentials?.GetCredential(new Uri(SmartCardCredentialRealm), SmartCardAuthType)?.Password);
            // Public key and properties are read with a null PIN, without asking the credentials.
            _getPublicKey = () => Zertifikat.CreateCryptoParameter((string)null).GetPublicKey();
            _getCertProps = () => Zertifikat.GetCertificateProperties((string)null);
            _createOttoZertifikat = otto => new OttoZertifikat(otto, driverPath, credentials?.GetCredential(new Uri(SmartCardCredentialRealm), SmartCardAuthType)?.Password);
        }

        #endregion

        #region public

        #region Properties

        public EricZertifikat Zertifikat { get; }
        public bool IsTemporary { get; }

        public static readonly string SmartCardCredentialRealm = "https://www.elsteronline.de/";
        public static readonly string SmartCardAuthType = "SmartCard";

        #endregion

        #region Methods

        public EricCryptoParameter GetCryptoParameter() => _getCryptoParameter();

        public EricHoleZertifikatEigenschaften GetCertificateProperties() => _getCertProps();

        public byte[] GetPublicKey() => _getPublicKey();

        public OttoZertifikat CreateOttoZertifikat(OttoInstanz instanz) => _createOttoZertifikat(instanz);

        /// <summary>
        /// The certificate is disposed first so its files are released before the directory is
        /// deleted recursively.
        /// </summary>
        public void Dispose()
        {
            Zertifikat.Dispose();

            RemoveTempPath(_tempPath);
        }

        #endregion

        #endregion

        #region internal

        #region Methods

        private static string NewTempPath() => Path.Combine(System.IO.Path.GetTempPath(), "QUANEDEX Office", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Writes the blob to "eric.pfx" inside tempPath and opens it from there.
        /// </summary>
        private static EricZertifikat Convert(EveCertStore certEntry, string tempPath, out string pfxFileName)
        {
            Directory.CreateDirectory(tempPath);

            try
            {
                pfxFileName = Path.Combine(tempPath, "eric.pfx");
                File.WriteAllBytes(pfxFileName, certEntry.CertStoreBlob);

                return EricZertifikatsspeicher.Open(pfxFileName);
            }
            catch when (RemoveTempPath(tempPath))
            {
                // The filter deletes the temp directory and returns false, so the exception from
                // writing or opening keeps propagating and no files are left behind.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns false only so it can act as an exception filter; a null path, as in the driver
        /// constructor, is skipped.
        /// </summary>
        private static bool RemoveTempPath(string tempPath)
        {
            if (tempPath != null)
            {
                Directory.Delete(tempPath, true);
            }

            return false;
        }

        private static string GetPassword(EveCertStore certEntry) => CertStoreDatabase.ToString(CertStoreDatabase.DecryptPassword(certEntry.CertStorePwd));

        private static EricZertifikatsspeicher CreateCertStore(AbsenderOnlineversand absender, string tempPath)
        {
            Directory.CreateDirectory(tempPath);
            var certStore = new EricZertifikatsspeicher(tempPath);

            // The contact name is prefixed "Frau" or "Herr" from IstFrau, followed by
            // Ansprechpartner.
            var name = (absender.IstFrau ? "Frau" : "Herr") + " " + absender.Ansprechpartner;

            certStore.Create(_ericDefaultPin, new EricZertifikatParameter(name)
            {
                Organisation = absender.Name1,
                Adresse = absender.Strasse + ", " + absender.PLZ + " " + absender.Ort,
                Email = absender.Email,
                Land = "DE",
            });

            return certStore;
        }
        #endregion

        #region Fields

        private readonly string _tempPath;
        private readonly Func<EricCryptoParameter> _getCryptoParameter;
        private readonly Func<EricHoleZertifikatEigenschaften> _getCertProps;
        private readonly Func<byte[]> _getPublicKey;
        private readonly Func<OttoInstanz, OttoZertifikat> _createOttoZertifikat;

        /// <summary>
        /// Shared PIN for self-created stores; it must match between Create and every later access.
        /// </summary>
        private static readonly string _ericDefaultPin = "$Dummy123!";

        #endregion

        #endregion
    }
}
