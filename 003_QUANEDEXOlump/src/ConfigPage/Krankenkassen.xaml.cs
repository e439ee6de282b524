/*
 * A WPF settings page for the sender certificate used in health insurer communication. It shows
 * the certificate's status, imports PFX files and saved certificate requests, changes the
 * certificate password, fetches or manually imports certificate responses, and offers to refresh
 * the receiving offices' certificates. Services come from DSystem.ServiceProvider when the page is
 * constructed, and each database step runs in its own DbAction. KeyDown and KeyUp track Ctrl and
 * Shift, and these flags switch one button between certificate import, request import and password
 * change. After each change, UpdateCertInfo and UpdateCertImportButton are called again so the
 * text and buttons match the stored entries.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using Quanedex.Common.OSTC;
using Quanedex.Common.OSTC.V2_5;
using Eve.Crypt;
using Eve.DB;
using Eve.Exception;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using NHibernate;
using NHibernate.Linq;
using NLog;
using TaskDialogInterop;
using Exception = System.Exception;
using OSTCException = Quanedex.Common.OSTC.V2_5.OSTCException;
using Quanedex.Entities;
using Quanedex.Communication;
using static Quanedex.Common.DbUtil;
using Quanedex.Next.LegacyCommunication.Models;
using Org.BouncyCastle.Pkcs;
using Quanedex.Common;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;
using Org.BouncyCastle.Crypto.Parameters;

namespace QUANEDEX.Olump.ConfigPage
{
    /// <summary>
    /// Interaktionslogik für Krankenkassen.xaml
    /// </summary>
    public partial class Krankenkassen
    {
        /// <summary>
        /// Resolved once per page instance; GetRequiredService throws if a service is not
        /// registered, so the page cannot be constructed without them.
        /// </summary>
        private readonly ISenderCertificateRequestManager _certManager = DSystem.ServiceProvider.GetRequiredService<ISenderCertificateRequestManager>();
        private readonly ISenderCertificateRequestStore _certRequestStore = DSystem.ServiceProvider.GetRequiredService<ISenderCertificateRequestStore>();
        private readonly ISenderCertificateStore _certStore = DSystem.ServiceProvider.GetRequiredService<ISenderCertificateStore>();
        private readonly ISenderCertificates _senderCertificates = DSystem.ServiceProvider.GetRequiredService<ISenderCertificates>();
        private readonly ISenderInformationAccessor _senderInformationAccessor = DSystem.ServiceProvider.GetRequiredService<ISenderInformationAccessor>();

        /// <summary>
        /// Passed, together with the sender stores, into each DefaultOstcCertStore built for an
        /// OSTC client.
        /// </summary>
        private readonly IReceiverCertificates _receiverCertificates = DSystem.ServiceProvider.GetRequiredService<IReceiverCertificates>();

        /// <summary>
        /// Fixed entry type that the LINQ filters turn into the stored CertStoreType text through
        /// CertStoreDatabase.ToString, so that only certificate rows are matched.
        /// </summary>
        private const CertStoreEntryType CertStoreType = CertStoreEntryType.Certificate;

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read-only dependency property holding the sender's Betriebsnummer; only UpdateCertInfo
        /// writes it, through this key, and it defaults to an empty string.
        /// </summary>
        internal static readonly DependencyPropertyKey StandardCompanyNumberKey =
            DependencyProperty.RegisterReadOnly("StandardCompanyNumber", typeof(string), typeof(Krankenkassen),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty StandardCompanyNumberProperty = StandardCompanyNumberKey.DependencyProperty;
        private readonly bool _ReducedContent;

        /// <summary>
        /// Set by SvSettings_KeyDown and cleared by SvSettings_KeyUp or after a button action;
        /// ImportCertificate and ImportCertificateRequest are derived from them.
        /// </summary>
        private bool _ctrlKeyPressed;
        private bool _shiftKeyPressed;

        public Krankenkassen(bool reducedContent)
        {
            // InitializeComponent must run first, because the named controls used below exist only
            // after it.
            this.InitializeComponent();

            _ReducedContent = reducedContent;
            // Subscribed before any DataContext is assigned, so the first assignment already fills
            // in the certificate status and the button.
            DataContextChanged += KrankenkassenDataContextChanged;

            // A chained assignment that shows or hides both group boxes together, depending on
            // reducedContent.
            grpReceiverList.Visibility =
            grpCertList.Visibility = reducedContent ? Visibility.Collapsed : Visibility.Visible;


            // For a migrated installation the migration notice replaces the certificate area,
            // overriding the visibility set just above, and the early return skips LoadReceivers,
            // so the receiver grid is never filled.
            if (Quanedex.Common.DMigration.IsMigrated)
            {
                MigratedInfo.Visibility = Visibility.Visible;
                ItsgCertificate.Visibility = Visibility.Collapsed;
                grpCertList.Visibility = Visibility.Collapsed;
                grpReceiverList.Visibility = Visibility.Collapsed;

                return;
            }

            LoadReceivers();
        }

        /// <summary>
        /// Ctrl alone selects certificate import and Ctrl+Shift selects request import; for
        /// example, holding Shift and then Ctrl makes ImportCertificate false and
        /// ImportCertificateRequest true.
        /// </summary>
        private bool ImportCertificate => !_shiftKeyPressed && _ctrlKeyPressed;
        private bool ImportCertificateRequest => _shiftKeyPressed && _ctrlKeyPressed;

        /// <summary>
        /// Returns true only when an active certificate entry exists for the sender and that entry
        /// carries a certificate blob.
        /// </summary>
        private static bool HasCertificate(AbsenderOnlineversand absender)
        {
            using (var dbAction = new DbAction(true))
            {
                var entry = Eve.Crypt.CertStoreDatabase.LoadCert(dbAction.Session, absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);
                return entry != null && entry.CertStoreBlob != null;
            }
        }

        private ConfigData GetConfigData()
        {
            // Das "Config" des Parent-Windows wird hier herangezogen, da sich im Instanz-Kontakt vorher Daten geändert haben können. 
            var owner = Window.GetWindow(this) as ConfigWindow;
            // Null when the page is not hosted in a ConfigWindow or is not yet attached to a
            // window; callers then fall back to DataContext.
            return owner?.Config;
        }

        /// <summary>
        /// Prefers the owner window's configuration and otherwise expects DataContext to hold a
        /// ConfigData.
        /// </summary>
        private AbsenderOnlineversand GetSender()
        {
            var cfgData = GetConfigData();
            if (cfgData != null)
                return cfgData.Absender;
            return ((ConfigData)DataContext).Absender;
        }

        /// <summary>
        /// Same lookup order as GetSender, but the fallback uses null-conditional access, so it
        /// returns null instead of throwing when no data is set.
        /// </summary>
        private string GetCompanyName()
        {
            var cfgData = GetConfigData();
            if (cfgData != null)
                return cfgData.CurrentCompanyName;
            return ((ConfigData)DataContext)?.Absender?.Name1;
        }

        /// <summary>
        /// When the new context or its sender is null, the status shows that no certificate is
        /// stored, and the button is computed without sender information, which leaves it in
        /// password-change mode.
        /// </summary>
        private void KrankenkassenDataContextChanged(object sender, DependencyPropertyChangedEventArgs dpcEvt)
        {
            var cfgData = (ConfigData)dpcEvt.NewValue;

            if (cfgData == null || cfgData.Absender == null)
            {
                UpdateCertInfo(null);
                UpdateCertImportButton(null);
                return;
            }

            // Both refreshes read the sender through GetSender or the accessor again, so with a
            // ConfigWindow owner they follow the window's Config rather than the new DataContext.
            UpdateCertInfo();
            UpdateCertImportButton();
        }

        /// <summary>
        /// True only for a sender that is initialized but has no active certificate, which is the
        /// one state in which a PFX import is offered.
        /// </summary>
        private bool IsConfiguredWithoutCertificate(ISenderInformation senderInformation)
        {
            return senderInformation != null && senderInformation.IsInitialized && _senderCertificates.ActiveCertificate == null;
        }

        private void UpdateCertImportButton()
        {
            UpdateCertImportButton(_senderInformationAccessor.Load());
        }

        /// <summary>
        /// The overload with the trailing true returns a wrapper, and only its CertStoreEntry is
        /// kept; any correction it reports is not committed here, unlike in UpdateCertInfo.
        /// </summary>
        private EveCertStore LoadLastActiveCertStoreEntry(AbsenderOnlineversand absender)
        {
            using (var dbAction = new DbAction(true))
            {
                return Eve.Crypt.CertStoreDatabase.LoadCert(dbAction.Session, absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active, true).CertStoreEntry;
            }
        }

        /// <summary>
        /// Branches are checked in order: PFX import needs the configured-without-certificate state
        /// plus Ctrl alone, request import needs only Ctrl+Shift, and everything else is password
        /// change, enabled only when an active certificate exists. For example, Ctrl with an
        /// existing active certificate falls through to password change.
        /// </summary>
        private void UpdateCertImportButton(ISenderInformation senderInformation)
        {
            if (IsConfiguredWithoutCertificate(senderInformation) && ImportCertificate)
            {
                btnImportCertOrChangePassword.Content = "Zertifikat importieren";
                btnImportCertOrChangePassword.IsEnabled = true;
            }
            else if (ImportCertificateRequest)
            {
                btnImportCertOrChangePassword.Content = "Zertifikatsanforderung importieren";
                btnImportCertOrChangePassword.IsEnabled = true;
            }
            else
            {
                btnImportCertOrChangePassword.Content = "Zertifikatspasswort ändern";
                btnImportCertOrChangePassword.IsEnabled = _senderCertificates.HasActiveCertificate;
            }

            // Reading a response is offered whenever at least one request is pending, independent
            // of the mode chosen above.
            btnReadCertResponse.IsEnabled = _certManager.GetPendingRequests().Count != 0;
        }

        private void UpdateCertInfo()
        {
            UpdateCertInfo(GetSender());
        }

        /// <summary>
        /// Loads the receiving offices that have a non-empty e-mail address, keeps one row per
        /// Betriebsnummer and sorts the rows by Name1 for the grid.
        /// </summary>
        private void LoadReceivers()
        {
            using (var dbAction = new DbAction(true))
            {
                // ToList runs before GroupBy, so grouping happens in memory. For two rows with the
                // same Betriebsnummer, the one with the later GueltigBis is kept.
                var annahmestellen = dbAction.Session.Query<Annahmestelle>().Where(x => x.Email != null && x.Email.Length > 0).ToList().GroupBy(x => { return x.Betriebsnummer; })
                    .Select(x => { return x.OrderByDescending(y => y.GueltigBis).First(); }).OrderBy(x => x.Name1).ToList();

                xdgAnnahmestellen.DataContext = annahmestellen;
            }
        }

        /// <summary>
        /// Recomputes the status text, the hash hint and the read-response button from the stored
        /// entries of the given sender; a null sender is treated like a missing Betriebsnummer.
        /// </summary>
        private void UpdateCertInfo(AbsenderOnlineversand absender)
        {
            try
            {
                var firma = absender?.Betriebsnummer;
                // Clearing and setting null before the real value makes the property change even
                // when the number is the same as before, so bindings on it are notified again.
                ClearValue(StandardCompanyNumberKey);
                SetValue(StandardCompanyNumberKey, null);
                SetValue(StandardCompanyNumberKey, firma);

                // With no sender or an empty Betriebsnummer, the method stops after the status
                // text and leaves the other controls unchanged.
                if (string.IsNullOrEmpty(firma))
                {
                    CertStatusInfo.Text = @"Zertifikat nicht hinterlegt.";
                    return;
                }

                EveCertStore certStore, certStoreCsrInfoActive;
                using (var dbAction = new DbAction(true))
                {
                    // This overload also reports WasFixed, meaning the loader changed the entry,
                    // which decides the commit below.
                    var activeEntryInfo = Eve.Crypt.CertStoreDatabase.LoadCert(dbAction.Session, absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active, true);
                    var isFixed = activeEntryInfo.WasFixed;

                    certStore = activeEntryInfo.CertStoreEntry;

                    // Falls back to the active entry, so certStoreCsrInfoActive is null only when
                    // neither a request info entry nor an active entry exists.
                    certStoreCsrInfoActive =
                        Eve.Crypt.CertStoreDatabase.LoadCert(dbAction.Session, absender, CertStoreEntryType.Certificate, EveCertStoreStatus.CsrInfo, false).CertStoreEntry ??
                        certStore;

                    // Committed only when the loader reported a correction; otherwise this
                    // DbAction writes nothing.
                    if (isFixed)
                    {
                        dbAction.Transaction?.Commit();
                    }
                }

                // A request counts as pending when the chosen entry is in CsrInfo status or still
                // has no certificate blob.
                var hasPendingApplication = certStoreCsrInfoActive != null &&
                                            (certStoreCsrInfoActive.Status == EveCertStoreStatus.CsrInfo || certStoreCsrInfoActive.CertStoreBlob == null);
                btnReadCertResponse.IsEnabled = hasPendingApplication;

                var certInfo = App.GetCertInfo(certStore ?? certStoreCsrInfoActive);
                var now = DateTime.Now;
                var valid = certInfo.EndDatum >= now;

                // The pending text is shown only when no separate active certificate exists or the
                // active one has expired. For example, a valid active certificate plus a newer
                // request shows the remaining days instead.
                if (hasPendingApplication && (certStore == certStoreCsrInfoActive || !valid))
                {
                    CertStatusInfo.Text =@"Zertifizierungsantwort ausstehend";
                    try
                    {
                        // The hash is read from the pending application's P10 so the user can compare
                        // it with the trust centre. Any failure here only hides the hint, and the
                        // status text is still shown.
                        var ownPublicKeyHash = OSTCUtils.GetSha256HashCodeFromP10(certStoreCsrInfoActive.CertStoreP10);
                        if (!string.IsNullOrEmpty(ownPublicKeyHash))
                        {
                            CertAdditionalStatusInfo.Text = "Ihr aktueller Hashwert (falls Sie aufgefordert werden, diesen zu vergleichen):" + "\n" + ownPublicKeyHash;
                            CertAdditionalStatusInfo.Visibility = Visibility.Visible;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else
                {
                    CertAdditionalStatusInfo.Visibility = Visibility.Collapsed;
                    // Days truncates the remaining time: 10 days and 5 hours left is shown as 10
                    // Tag(e).
                    CertStatusInfo.Text = valid
                        ? $"Das Zertifikat ist noch {(certInfo.EndDatum - now).Days} Tag(e) gültig."
                        : "Das Zertifikat ist ungültig.";
                }
            }
            catch (CertStoreException x)
            {
                CertStatusInfo.Text = x.Message;
            }
        }

        private void BtnZeigeAnnahmeAgvClick(object sender, RoutedEventArgs rEvt)
        {
            // Modal dialog owned by this page's window, so it blocks that window until it is
            // closed.
            var dlg = new ReceivingOfficeCertificates {Owner = Window.GetWindow(this)};
            dlg.ShowDialog();
        }

        /// <summary>
        /// Loads the active entry and opens the detail dialog, or an information box when
        /// GetCertInfo returns null for the entry.
        /// </summary>
        private void BtnCertInfoClick(object sender, RoutedEventArgs rEvt)
        {
            try
            {
                var absender = GetSender();

                EveCertStore certStore;
                using (var dbAction = new DbAction(true))
                {
                    certStore = Eve.Crypt.CertStoreDatabase.LoadCert(dbAction.Session, absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);
                }

                var certInfo = App.GetCertInfo(certStore);

                if (certInfo == null)
                {
                    MessageBox.Show(Window.GetWindow(this), "Es ist kein Zertifikat hinterlegt.", Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    var dlg = new CertInfo(absender.Betriebsnummer, certInfo, certStore) {Owner = Window.GetWindow(this)};
                    dlg.ShowDialog();
                }
            }
            catch (CertStoreException x)
            {
                // Store errors are logged and shown; other exceptions are not caught here.
                _log.Error(x, x.Message);
                MessageBox.Show(Window.GetWindow(this), x.Message);
            }
        }

        /// <summary>
        /// Asks for a PFX file and its password, then hands both to ImportCertFile; cancelling
        /// either dialog ends the flow without changes.
        /// </summary>
        private void ImportCertificateFile()
        {
            // Initial folder for the file dialog, located under the system database directory.
            var start = Path.Combine(DConfiguration.SysDbDir, "Elster", "psa", "stamm", "pem");

            var openDlg =
                new OpenFileDialog
                {
                    Title = "Private-Key-Datei auswählen...",
                    Filter = "Zertifikatsdateien|*.pfx;*.p12|PFX-Datei|*.pfx;*.p12",
                    CheckFileExists = true,
                    CheckPathExists = true,
                    InitialDirectory = start
                };

            if (!openDlg.ShowDialog(Window.GetWindow(this)).GetValueOrDefault())
                return;

            var fileName = openDlg.FileName;

            var passwordWindow = new Quanedex.Oluemp.Dialogs.PasswordWindow("Bitte tragen Sie hier Ihr Passwort für Ihr ITSG-Zertifikat ein.", "ITSG-Cert")
            {
                Owner = Window.GetWindow(this)
            };

            if (!passwordWindow.ShowDialog().GetValueOrDefault())
                return;

            try
            {
                ImportCertFile(fileName, passwordWindow.DecryptedPassword);
            }
            catch (ApplicationException ex)
            {
                _log.Error(ex, ex.Message);
                MessageBox.Show(Window.GetWindow(this), ex.Message, Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports a certificate request.
        /// </summary>
        /// <returns><c>true</c> if an application was imported, <c>false</c> otherwise.</returns>
        private bool ImportCertificateRequestFile()
        {
            // Created first so the file dialog can open in the default backup folder even before
            // any backup exists.
            var defaultPath = DefaultSenderCertificateRequestManager.DefaultBackupPath;
            Directory.CreateDirectory(defaultPath);

            var openDlg =
                new OpenFileDialog
                {
                    Filter = "Antrag (Antrag.json)|Antrag.json|Alle Dateien|*.*",
                    CheckFileExists = true,
                    Title = "Antrag laden",
                    InitialDirectory = defaultPath
                };

            if (!openDlg.ShowDialog().GetValueOrDefault())
                return false;

            // The backup's application is added as a new pending request, and pending entries from
            // the earlier Load that share its RequestId are cancelled. The caller ignores the
            // return value.
            var application = DefaultSenderCertificateRequestManager.LoadBackup(openDlg.FileName).Application;
            var knownPendingRequests = _certRequestStore.Load();
            var entry = _certRequestStore.AddPending(application);
            foreach (var pendingRequest in knownPendingRequests.Where(x => x.Status == SenderCertificateRequestStatus.Pending)
                         .Where(x => x.RequestId == entry.RequestId).ToList())
            {
                _certRequestStore.Cancel(pendingRequest);
            }

            return true;
        }

        /// <summary>
        /// Re-encrypts the active certificate under a new password. The old password is taken from
        /// the stored entry, not from the dialog, and the rows to change are found by matching the
        /// stored encrypted password.
        /// </summary>
        private void ChangeCertificatePassword(AbsenderOnlineversand absender)
        {
            var activeCertEntry = LoadLastActiveCertStoreEntry(absender);
            var passwordChangeWindow = new PasswordChangeWindow("Bitte tragen Sie hier sowohl Ihr altes Passwort als auch das neue Passwort für Ihr ITSG-Zertifikat ein.", activeCertEntry)
            {
                Owner = Window.GetWindow(this)
            };

            if (!passwordChangeWindow.ShowDialog().GetValueOrDefault())
                return;

            var betriebsNr = absender.Betriebsnummer;
            using (var dbAction = new DbAction(true))
            {
                var encryptedPasswordOld = activeCertEntry.CertStorePwd;
                // The old password is decrypted from the active entry; every row selected below is
                // re-encrypted from this same value.
                var passwordOld = Eve.Crypt.CertStoreDatabase.DecryptPassword(encryptedPasswordOld);
                var passwordNew = passwordChangeWindow.DecryptedNewPassword;

                // Status codes 0 and 1 are the same two codes that InvalidateOldCerts treats as
                // certificates and request infos. Only rows with the identical encrypted old
                // password are changed, so entries that use another password keep it.
                foreach (var certEntry in dbAction.Session.Query<EveCertStore>()
                                                  .Where(x => x.CertStoreBn == betriebsNr)
                                                  .Where(x => (int) x.Status == 0 || (int) x.Status == 1)
                                                  .Where(x => x.CertStorePwd == encryptedPasswordOld)
                                                  .Where(x => x.CertStoreType == CertStoreDatabase.ToString(CertStoreType))
                                                  .Where(x => x.Absender == absender).ToList())
                {
                    ChangeCertEntryPassword(passwordOld, passwordNew, certEntry);
                    dbAction.Session.Update(certEntry);
                }

                // All rows are changed in one transaction; the status is refreshed and the success
                // message shown only after the commit.
                dbAction.Transaction?.Commit();
            }

            UpdateCertInfo();

            MessageBox.Show(Window.GetWindow(this), "Das Zertifikatspasswort wurde erfolgreich geändert.", Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Runs the action for the mode the button currently shows; with no modifiers and an
        /// uninitialized sender nothing happens.
        /// </summary>
        private void BtnImportCertOrChangePasswordClick(object sender, RoutedEventArgs rEvt)
        {
            var senderInformation = _senderInformationAccessor.Load();
            if (IsConfiguredWithoutCertificate(senderInformation) && ImportCertificate)
            {
                ImportCertificateFile();
            }
            else if (ImportCertificateRequest)
            {
                ImportCertificateRequestFile();
            }
            else if (senderInformation.IsInitialized)
            {
                ChangeCertificatePassword(senderInformation.Sender);
            }

            // The flags are reset after every action, so the button returns to password-change
            // mode until Ctrl or Shift is pressed again.
            _ctrlKeyPressed = _shiftKeyPressed = false;
            UpdateCertImportButton();
        }

        /// <summary>
        /// Changes only the entry in memory; the caller must Update it and commit. Single() throws
        /// unless the stored key yields exactly one RSA parameter set.
        /// </summary>
        private void ChangeCertEntryPassword(SecureString pwdOld, SecureString pwdNew, EveCertStore certEntry)
        {
            if (certEntry.CertStoreBlob != null)
            {
                // Exportable is required so that the private key can be exported again as PFX
                // under the new password.
                var certNew = new X509Certificate2(certEntry.CertStoreBlob, pwdOld, X509KeyStorageFlags.Exportable);
                certEntry.CertStoreBlob = certNew.Export(X509ContentType.Pfx, pwdNew);
            }
            if (certEntry.CertStoreKey != null)
            {
                var keyParams =
                    PfxData.CreateRsaParams(certEntry.CertStoreKey, pwdOld).Single();
                var keys = Eve.BouncyCastleUtilities.GetRsaKeyPair(keyParams);
                var builder = new StringWriter();
                var pemWriter = new Org.BouncyCastle.OpenSsl.PemWriter(builder);
                var rnd = new Org.BouncyCastle.Security.SecureRandom();
                // The private key is written as PEM encrypted with des-ede3-cbc under the new
                // password, replacing the key protected by the old one.
                pemWriter.WriteObject(keys.Private, "des-ede3-cbc", CertStoreDatabase.ToString(pwdNew).ToCharArray(), rnd);
                certEntry.CertStoreKey = Encoding.ASCII.GetBytes(builder.ToString());
            }

            // The stored password is updated last, so it matches the blob and key that were just
            // re-encrypted.
            certEntry.CertStorePwd = CertStoreDatabase.EncryptPassword(pwdNew);
        }

        /// <summary>
        /// Invalidates old certificates.
        /// </summary>
        /// <param name="absender">The certificate sender.</param>
        /// <param name="dbAction">The database action.</param>
        /// <returns><c>true</c> if we should continue, <c>false</c> otherwise.</returns>
        private bool InvalidateOldCerts(AbsenderOnlineversand absender, DbAction dbAction)
        {
            var oldCerts = dbAction.Session.Query<EveCertStore>()
                                   .Where(x => x.CertStoreType == CertStoreDatabase.ToString(CertStoreType))
                                   .Where(x => x.CertStoreBn == absender.Betriebsnummer)
                                   .Where(x => (int) x.Status == 0)
                                   .Where(x => x.Absender == absender)
                                   .ToList();

            var oldCsrInfos = dbAction.Session.Query<EveCertStore>()
                                      .Where(x => x.CertStoreType == CertStoreDatabase.ToString(CertStoreType))
                                      .Where(x => x.CertStoreBn == absender.Betriebsnummer)
                                      .Where(x => (int) x.Status == 1)
                                      .Where(x => x.Absender == absender)
                                      .ToList();

            var invalidatePendingApplications = false;
            // The question is asked only when request info rows exist; No is the preselected
            // answer and keeps them.
            if (oldCsrInfos.Count != 0)
            {
                const string Message = "Es wurde ein aktiver Zertifikatsantrag gefunden.\nWollen Sie den Zertifikatsantrag abbrechen?";
                switch (MessageBox.Show(Window.GetWindow(this), Message, Properties.Resources.AppTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No))
                {
                    case MessageBoxResult.Yes:
                        invalidatePendingApplications = true;
                        break;
                    case MessageBoxResult.No:
                        invalidatePendingApplications = false;
                        break;
                    // Any other result, such as closing the box, is handled like Cancel.
                    default:
                    case MessageBoxResult.Cancel:
                        return false;
                }
            }

            if (invalidatePendingApplications)
            {
                foreach (var oldCsrInfo in oldCsrInfos)
                {
                    oldCsrInfo.Status = EveCertStoreStatus.Expired;
                    dbAction.Session.Update(oldCsrInfo);
                }
            }

            foreach (var oldCert in oldCerts)
            {
                oldCert.Status = EveCertStoreStatus.Expired;
                dbAction.Session.Update(oldCert);
            }

            return true;
        }

        /// <summary>
        /// Validates the file, reduces it to the sender certificate and stores it as the new active
        /// entry after expiring the old ones, all in one DbAction.
        /// </summary>
        private void ImportCertFile(string certFileName, SecureString pwd)
        {
            var certBlob = File.ReadAllBytes(certFileName);
            var error = GetCertError(certBlob, pwd);
            if (error != null)
            {
                MessageBox.Show(Window.GetWindow(this), $"Das Zertifikat wurde aus folgendem Grund abgewiesen:\n{error}", Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var collection = new X509Certificate2Collection();
            collection.Import(certBlob, CertStoreDatabase.ToString(pwd), X509KeyStorageFlags.Exportable);
            // GetCertError has already found a certificate whose subject contains OU=BN, so First
            // finds it too; the stored PFX holds only that certificate.
            certBlob = collection.Cast<X509Certificate2>().First(x => x.Subject.Contains("OU=BN")).Export(X509ContentType.Pfx, pwd);

            var absender = GetSender();

            using (var dbAction = new DbAction(true))
            {
                // If the user cancels, the method returns before Commit and before the new entry
                // is created.
                if (!InvalidateOldCerts(absender, dbAction))
                    return;

                var certEntry = Eve.Crypt.CertStoreDatabase.CreateCert(absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);

                Eve.Crypt.CertStoreDatabase.SaveP12(certEntry, dbAction.Session, certBlob, null, pwd);

                dbAction.Transaction?.Commit();
            }

            // Both refreshes run after the commit, so they read the newly stored active entry.
            UpdateCertInfo();
            UpdateCertImportButton();
        }

        /// <summary>
        /// Returns null when the file is acceptable, otherwise a German reason. Any exception, such
        /// as a wrong password, is turned into its message instead of being thrown.
        /// </summary>
        private string GetCertError(byte[] blob, SecureString password)
        {
            try
            {
                var newCertCollection = new X509Certificate2Collection();
                newCertCollection.Import(blob, CertStoreDatabase.ToString(password), X509KeyStorageFlags.Exportable);
                var newCert = newCertCollection.Cast<X509Certificate2>().Where(x => x.Subject.Contains("OU=BN")).FirstOrDefault();

                // A file with more than one certificate is rejected when any certificate's issuer
                // starts with the named root CA, before the OU=BN check runs.
                if (newCertCollection.Count != 1)
                {
                    foreach(var cert in newCertCollection)
                        if (cert.Issuer.StartsWith("CN=ElsterRootCA"))
                        {
                            return
                                "Das Zertifikat ist ein ELSTER-Zertifikat. Es muss ein ITSG-Zertifikat importiert werden.";
                        }
                }

                if (newCert == null)
                    return "Es wurde kein ITSG-Zertifikat gefunden.";

                if (!newCert.HasPrivateKey)
                    return "Dem Zertifikat fehlt der private Schlüssel.";

                // Only the local variable is replaced: the validity check below runs on a PFX that
                // holds just the selected certificate.
                blob = newCert.Export(X509ContentType.Pfx, password);

                var now = DateTime.Now;
                var certInfo = App.GetCertInfo(GetSender(), blob, password);

                // Both bounds are compared with local time; a start date one hour ahead is already
                // rejected as not yet valid.
                if (certInfo.StartDatum > now)
                    return "Das Zertifikat ist noch nicht gültig";

                if (certInfo.EndDatum < now)
                    return "Das Zertifikat ist abgelaufen";

                return null;
            }
            catch (Exception x)
            {
                return x.Message;
            }
        }

        /// <summary>
        /// CLR wrapper that reads the read-only dependency property.
        /// </summary>
        public string StandardCompanyNumber => (string)GetValue(StandardCompanyNumberProperty);

        private async void BtnOpenNewOluempClick(object sender, RoutedEventArgs e)
        {
            try
            {
               // Sends a request to open the oluemp area; any failure is turned into a readable
               // text by GetCommunicationErrorText.
               await Quanedex.Common.DMigration.SendRequestAsync(new Request { OpenUi = new OpenUiRequest { Area = "oluemp" } });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Quanedex.Common.DMigration.GetCommunicationErrorText(ex),
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// With Ctrl held, this runs the repeat-order path for pending requests; otherwise it
        /// starts a new certificate request after confirmation.
        /// </summary>
        private async void BtnCreateCertClick(object sender, RoutedEventArgs rEvt)
        {
            try
            {
                if (_ctrlKeyPressed)
                {
                    await RepeatOrderOstcV25CertificateAsync();
                    return;
                }

                var cfg = (ConfigData)DataContext;
                var window = Window.GetWindow(this);
                using (var dbAction = new DbAction(true))
                {
                    // Looks for an entry with CsrInfo status and asks again only when the returned
                    // entry really has that status; No ends the click without a new request.
                    var csrInfo = Eve.Crypt.CertStoreDatabase.LoadCert(dbAction.Session, cfg.Absender, CertStoreEntryType.Certificate, EveCertStoreStatus.CsrInfo);
                    if (csrInfo != null)
                    {
                        if (csrInfo.Status == EveCertStoreStatus.CsrInfo)
                        {
                            if (MessageBox.Show(window,
                                    "Es wurde bereits ein Zertifikat angefordert.\nWollen Sie wirklich ein zweites Zertifikat anfordern?",
                                    Properties.Resources.AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) !=
                                MessageBoxResult.Yes)
                                return;
                        }
                    }
                }

                App.CreateItsgCert(window, cfg.Absender);

                UpdateCertInfo();
            }
            catch (Exception ex)
            {
                // The error dialog runs through the dispatcher, so it is shown on the UI thread.
                Dispatcher.Invoke(new Action(() => ShowException("Fehler beim Zertifikat-Antrag", ex)));
            }
        }

        /// <summary>
        /// Needs exactly one pending request: none throws a CertStoreException, and SingleOrDefault
        /// throws when there are several.
        /// </summary>
        private void ImportP7C(byte[] data)
        {
            var pendingApplication = _certManager.GetPendingRequests().SingleOrDefault();
            if (pendingApplication == null)
            {
                throw new CertStoreException("Keine aktive Zertifikatsanforderung gefunden.");
            }

            var certs = new X509Certificate2Collection();
            certs.Import(data);

            // The request is completed before any installation, so the certificate stays stored
            // even if installation fails or is skipped.
            _certRequestStore.Complete(pendingApplication, certs);
            // Installation runs only when the InstallCertificates setting, true by default, is on
            // and the user picks an install mode.
            if (DConfiguration.GetAppBool("Oluemp", "InstallCertificates", true))
            {
                var installMode = CertInfo.GetCertInstallMode(Window.GetWindow(this));
                if (installMode != null)
                {
                    using (ISession session = DatabaseHelper.SessionFactory.OpenSession())
                    {
                        // The stored entry is looked up in a separate session by the pending
                        // request's Id.
                        var registeredCert = session.Get<EveCertStore>(pendingApplication.Id);
                        if (registeredCert != null)
                        {
                            try
                            {
                                CertInfo.InstallCertificates(registeredCert, installMode.Item1, installMode.Item2);
                            }
                            catch (Exception ex)
                            {
                                // Installation errors are shown but not rethrown, so the import
                                // still counts as successful.
                                ShowException("Fehler bei der Zertifikat-Installation", ex);
                            }
                        }
                    }
                }
            }
        }

        private void ShowException(string mainInstruction, Exception ex)
        {
            ShowException(mainInstruction, ex.Message, ex);
        }

        /// <summary>
        /// Shows an error dialog whose expandable section holds the full exception text, including
        /// the stack trace.
        /// </summary>
        private void ShowException(string mainInstruction, string content, Exception ex)
        {
            var inputDialog = new Ookii.Dialogs.Wpf.TaskDialog()
            {
                MainInstruction = mainInstruction,
                AllowDialogCancellation = true,
                ExpandedInformation = ex.ToString(),
                Content = content,
                WindowTitle = DOffice.Product,
                MainIcon = TaskDialogIcon.Error,
                CenterParent = true
            };

            inputDialog.Buttons.Add(new TaskDialogButton(ButtonType.Ok));
            inputDialog.ShowDialog(Window.GetWindow(this));
        }

        private void ImportP7C(string fileName)
        {
            ImportP7C(File.ReadAllBytes(fileName));
        }

        /// <summary>
        /// The Ctrl state is captured before the flags are reset, because resetting them first
        /// would lose the choice.
        /// </summary>
        private async void btnReadCertResponse_Click(object b, RoutedEventArgs e)
        {
            var ctrlPressed = _ctrlKeyPressed;
            _ctrlKeyPressed = _shiftKeyPressed = false;
            UpdateCertImportButton();

            try
            {
                if (ctrlPressed)
                {
                    await AskForManualP7CImport(CancellationToken.None);
                    return;
                }

                // The wait cursor covers the download and the follow-up steps chosen by the
                // switch.
                using (new QUANEDEX.Olump.Utils.WaitCursor())
                {
                    var result = await ReceiveOstcV25ResponsesAsync();
                    switch (result.Type)
                    {
                        case CertReceiveResult.ResultType.Success:
                            {
                                // After a successful download, the receiving offices' certificates
                                // are checked for the new certificate.
                                await CheckAnnahmeAgv(CancellationToken.None);
                                break;
                            }
                        // NoData means no pending request had a usable order id, so a manual P7C
                        // import is offered instead.
                        case CertReceiveResult.ResultType.NoData:
                            {
                                await AskForManualP7CImport(CancellationToken.None);
                                break;
                            }
                        case CertReceiveResult.ResultType.TryAgain:
                            {
                                MessageBox.Show(result.ErrorMessage, Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                                break;
                            }
                        case CertReceiveResult.ResultType.Error:
                            {
                                // Only Error results that ask for it offer a manual P7C import;
                                // the others show the message alone.
                                if (result.ErrorTryManualImport)
                                {
                                    var builder = new StringBuilder(result.ErrorMessage);
                                    builder.AppendLine().AppendLine("Wollen Sie manuell eine P7C-Datei importieren?");

                                    if (MessageBox.Show(builder.ToString(), Properties.Resources.AppTitle,
                                            MessageBoxButton.YesNo, MessageBoxImage.Question) !=
                                        MessageBoxResult.Yes)
                                        break;

                                    await AskForManualP7CImport(CancellationToken.None);
                                    break;
                                }
                                else
                                {
                                    MessageBox.Show(result.ErrorMessage, Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                                    break;
                                }
                            }
                        // An unexpected result type throws and ends up in the error dialog below.
                        default: throw new ArgumentOutOfRangeException();
                    }
                }
            }
            catch (Exception ex)
            {
                var detailedMessage =
                    $"{ex.Message}\n\nUrsachen dafür könnten sein, dass die Datei defekt ist oder das Nutzer-Zertifikat nicht gefunden werden konnte.";

                TaskDialogInterop.TaskDialog.Show(new TaskDialogOptions
                {
                    Owner = Window.GetWindow(this),
                    CommonButtons = TaskDialogCommonButtons.Close,
                    MainIcon = VistaTaskDialogIcon.Error,
                    Title = Properties.Resources.AppTitle,
                    MainInstruction = "Beim Einlesen der Zertifikats-Antwort ist ein Fehler aufgetreten.",
                    Content = detailedMessage,
                    ExpandedInfo = ex.ToString(),
                    ExpandedByDefault = false,
                    ExpandToFooter = true
                });
            }
        }

        /// <summary>
        /// Lets the user pick a P7C file and imports it as the response to the single pending
        /// request. Dialogs and UI refreshes go through Dispatcher.Invoke, and errors are shown
        /// here rather than rethrown.
        /// </summary>
        private async Task AskForManualP7CImport(CancellationToken cancellationToken)
        {
            try
            {
                var p7cFile = Dispatcher.Invoke(() =>
                {
                    var openDlg = new OpenFileDialog
                    {
                        Title = "P7C-Datei auswählen...",
                        Filter = "P7C-Datei|*.p7c|Alle Dateien|*.*",
                        CheckFileExists = true,
                        CheckPathExists = true,
                    };

                    if (!openDlg.ShowDialog(Window.GetWindow(this)).GetValueOrDefault())
                        return null;

                    return openDlg.FileName;
                });

                // A cancelled dialog returns null, which ends the method without changes.
                if (string.IsNullOrEmpty(p7cFile))
                    return;

                using (new QUANEDEX.Olump.Utils.WaitCursor())
                {
                    ImportP7C(p7cFile);
                }

                Dispatcher.Invoke(() =>
                {
                    UpdateCertInfo();
                    UpdateCertImportButton();
                });

                // Runs only after a successful import; if this check throws, the error dialog
                // below is shown.
                await CheckAnnahmeAgv(cancellationToken);
            }
            catch (Exception ex)
            {
                var detailedMessage =
                    $"{ex.Message}\n\nUrsachen dafür könnten sein, dass die Datei defekt ist oder das Nutzer-Zertifikat nicht gefunden werden konnte.";

                Dispatcher.Invoke(() =>
                {
                    TaskDialogInterop.TaskDialog.Show(new TaskDialogOptions
                    {
                        Owner = Window.GetWindow(this),
                        CommonButtons = TaskDialogCommonButtons.Close,
                        MainIcon = VistaTaskDialogIcon.Error,
                        Title = Properties.Resources.AppTitle,
                        MainInstruction = "Beim Einlesen der Zertifikats-Antwort ist ein Fehler aufgetreten.",
                        Content = detailedMessage,
                        ExpandedInfo = ex.ToString(),
                        ExpandedByDefault = false,
                        ExpandToFooter = true
                    });
                });
            }
        }

        /// <summary>
        /// Checks the stored receiving office certificates at the current UTC time and, after the
        /// user confirms, downloads and stores new ones. Download errors are not caught here.
        /// </summary>
        private async Task CheckAnnahmeAgv(CancellationToken cancellationToken)
        {
            var certStore = DSystem.ServiceProvider.GetRequiredService<IReceiverCertificatesStore>();
            var now = DateTime.UtcNow;
            var statusAnnahmen = certStore.CheckStatus(now);

            // With status Okay nothing is asked or downloaded.
            if (statusAnnahmen == ReceiverCertificateStatus.Okay)
                return;

            var resultAnnahmen = Dispatcher.Invoke(() => MessageBox.Show(
                "Die Zertifikate der Annahmestellen müssen für das neue Zertifikat aktualisiert werden. Soll die Aktualisierung jetzt durchgeführt werden (empfohlen)?",
                Properties.Resources.AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question));

            if (resultAnnahmen != MessageBoxResult.Yes)
                return;

            // Certificates are downloaded for the latest signature algorithm.
            var algorithm = CertificateStoreConstants.SignatureLatest;
            var certs = await DSystem.ServiceProvider.GetRequiredService<IReceiverCertificateDownloader>().DownloadReceiverCertificatesAsync(algorithm, cancellationToken);
            
            certStore.Set(certs);
            // The stored update time is the same instant used for the status check.
            certStore.SetLastUpdate(now);
        }

        /// <summary>
        /// Tries the pending requests in order and returns at the first successful download; OSTC
        /// errors are remembered and the next request is tried.
        /// </summary>
        private async Task<CertReceiveResult> ReceiveOstcV25ResponsesAsync()
        {
            var senderInformation = _senderInformationAccessor.Load();
            // Without an initialized sender the call throws instead of returning a result, and the
            // click handler shows that error in its error dialog.
            var sender = senderInformation.Sender ?? throw new InvalidOperationException("Der Absender ist nicht initialisiert.");

            OSTCException requestException = null;
            // Each RawOrderId is sorted by its number after the first two characters, highest
            // first; an id whose rest is not a number gets -1 and is dropped. For example, ids
            // ending in 17 and 9 are tried as 17, then 9. Ids shorter than two characters make
            // Substring throw.
            var requests = _certManager.GetPendingRequests()
                .Select(pendingRequest => (pendingRequest, index: int.TryParse(pendingRequest.RawOrderId.Substring(2, pendingRequest.RawOrderId.Length - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ? index : -1))
                .Where(b => b.index >= 0)
                .OrderByDescending(x => x.index)
                .Select(x => x.pendingRequest)
                .ToList();

            if (requests.Count == 0)
            {
                return new CertReceiveResult(CertReceiveResult.ResultType.NoData);
            }

            var certStore = new DefaultOstcCertStore(_senderInformationAccessor, _certStore, _receiverCertificates);
            // SysOstcTest chooses the test server instead of production.
            var serverType = DConfiguration.SysOstcTest ? ServerType.Test : ServerType.Production;
            var client = new OSTCClient(certStore, serverType, Eve.OstcConfig.CredentialsV2_5, OSTCClientInfo.Default) { Proxy = ProxyConfiguration.CreateProxy() };

            foreach (var certRequestEntry in requests)
            {
                var request = certRequestEntry.GetRequestInfo(sender);

                OSTCReceivedCertificate smime;
                try
                {
                    smime = await client.DownloadCertificate(request);
                }
                catch (OSTCException ex)
                {
                    // Only the first OSTC error is kept, and it alone decides the result type
                    // after the loop.
                    if (requestException == null)
                    {
                        requestException = ex;
                    }

                    // Other exception types are not caught and leave the method.
                    continue;
                }

                var cert = new X509Certificate2(smime.Certificate);
                var chain = new X509Certificate2Collection();
                chain.Import(smime.CertificateChain);

                // The downloaded certificate and its chain complete this request.
                _certRequestStore.Complete(certRequestEntry, cert, chain);

                // Delete all pending request except actual one.
                foreach (var pending in _certRequestStore.Load().Where(x => x.Status == SenderCertificateRequestStatus.Pending)
                             .Where(x => x.Id.ToString() != certRequestEntry.Id.ToString()).ToList())
                {
                    _certRequestStore.Cancel(pending);
                }

                UpdateCertInfo();
                UpdateCertImportButton();

                return new CertReceiveResult(CertReceiveResult.ResultType.Success);
            }

            // If the first error says the request is still being processed, TryAgain is returned;
            // it carries no offer of a manual import.
            if (requestException != null && requestException.IstZertifikatInBearbeitung)
            {
                return new CertReceiveResult(CertReceiveResult.ResultType.TryAgain, "Der Zertifikatsantrag ist noch in Bearbeitung.\nBitte stellen Sie sicher, dass das Registrierungsverfahren mit der Eingabe des Freischaltcodes abgeschlossen wurde (nicht nötig bei einem Folgeantrag) und versuchen Sie es später erneut.");
            }

            if (requestException != null)
            {
                // Any other first error gives an Error result that offers a manual P7C import.
                return new CertReceiveResult(CertReceiveResult.ResultType.Error, $"Die Abholung des Zertifikatsantrags ist fehlgeschlagen:\n\n{requestException.Message}", true);
            }

            return new CertReceiveResult(CertReceiveResult.ResultType.Error, "Die Abholung des Zertifikatsantrags ist fehlgeschlagen.", true);
        }

        /// <summary>
        /// After a warning, lets the user confirm each pending request again with the OSTC server,
        /// in the same order used for downloading. Each confirmation asks separately, and a failure
        /// on one request is shown without stopping the others.
        /// </summary>
        private async Task RepeatOrderOstcV25CertificateAsync()
        {
            var result =
                MessageBox.Show("Achtung: Es wurde die STRG-Taste gedrückt. Mit dieser Funktion bestätigen Sie den Auftrag einer Zertifikatsanforderung erneut, falls Olümp bei der Beantragung abgestürzt ist.\n\nBenutzen Sie diese Funktion nur auf Anforderung des Kundendienstes. Klicken Sie andernfalls auf 'Abbrechen'.",
                    Properties.Resources.AppTitle, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK)
                return;

            var senderInformation = _senderInformationAccessor.Load();
            var sender = senderInformation.Sender ?? throw new InvalidOperationException("Der Absender ist nicht initialisiert.");

            // Same ordering as in ReceiveOstcV25ResponsesAsync: by the number after the first two
            // characters of RawOrderId, highest first, ignoring ids without a number.
            var certRequestsUsingHttp = _certManager.GetPendingRequests()
                .Select(pendingRequest =>
                {
                    var rawId = pendingRequest.RawOrderId;
                    return (pendingRequest, index: int.TryParse(rawId.Substring(2, rawId.Length - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ? index : -1);
                })
                .Where(b => b.index >= 0)
                .OrderByDescending(x => x.index)
                .Select(x => x.pendingRequest)
                .ToList();

            if (certRequestsUsingHttp.Count == 0)
            {
                MessageBox.Show("Es stehen keine Zertifikatsanforderungen aus, die erneut bestätigt werden können.", Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // Counter for the prompt text; with three requests the prompts read 1 von 3, 2 von
                // 3 and 3 von 3, and answering No skips only that request.
                var i = 1;
                foreach (var certRequestHttp in certRequestsUsingHttp)
                {
                    var application = certRequestHttp.GetRequestInfo(sender);
                    if (MessageBox.Show("(Antrag " + i++ + " von " + certRequestsUsingHttp.Count + "): Zertifikatsantrag " + certRequestHttp.RawOrderId + " für Betriebsnummer " + application.SenderId.Id + " jetzt erneut bestätigen?",
                            Properties.Resources.AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // The hash is recomputed from the request's public key before
                            // ordering.
                            RecreateOstcV2ApplicationHash(application);

                            var certStore = new DefaultOstcCertStore(_senderInformationAccessor, _certStore, _receiverCertificates);
                            var client = new OSTCClient(certStore, DConfiguration.SysOstcTest ? ServerType.Test : ServerType.Production, Eve.OstcConfig.CredentialsV2_5, OSTCClientInfo.Default)
                            {
                                Proxy = ProxyConfiguration.CreateProxy()
                            };

                            await client.OrderApplication(application);
                            MessageBox.Show("Der Antrag wurde erfolgreich bestätigt.", Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Bei dem Antrag ist ein Fehler aufgetreten:\n{ex}", Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Es ist ein Fehler aufgetreten:\n{ex}", Properties.Resources.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the public key from the PKCS#10 request and overwrites application.Hash with its
        /// hash; the cast throws if the key is not RSA.
        /// </summary>
        private static void RecreateOstcV2ApplicationHash(OSTCSentApplication application)
        {
            var keyPair = (new Pkcs10CertificationRequest(application.CertificateRequest)).GetPublicKey();
            application.Hash = OSTCUtils.CalculatePublicKeyHash((RsaKeyParameters)keyPair);
        }

        /// <summary>
        /// Only the two Shift and two Ctrl keys change the flags, but every key release refreshes
        /// the button.
        /// </summary>
        private void SvSettings_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    _shiftKeyPressed = false;
                    break;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    _ctrlKeyPressed = false;
                    break;
            }
            UpdateCertImportButton();
        }

        /// <summary>
        /// Mirrors KeyUp: Shift and Ctrl set their flags, and every key press refreshes the button
        /// so its text follows the modifiers.
        /// </summary>
        private void SvSettings_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    _shiftKeyPressed = true;
                    break;

                case Key.LeftCtrl:
                case Key.RightCtrl:
                    _ctrlKeyPressed = true;
                    break;
            }
            UpdateCertImportButton();
        }

        /// <summary>
        /// Result of a response download; ErrorMessage is shown to the user, and
        /// ErrorTryManualImport is checked only for Error to decide whether a P7C import is
        /// offered.
        /// </summary>
        private struct CertReceiveResult
        {
            public readonly ResultType Type;
            public readonly string ErrorMessage;
            public readonly bool ErrorTryManualImport;

            public CertReceiveResult(ResultType type, string errorMessage = null, bool errorTryManualImport = false)
            {
                Type = type;
                ErrorMessage = errorMessage;
                ErrorTryManualImport = errorTryManualImport;
            }

            /// <summary>
            /// Success and NoData carry no message; TryAgain is shown as information and Error as
            /// an error.
            /// </summary>
            public enum ResultType
            {
                Success = 0,
                NoData = 1,
                TryAgain = 2,
                Error = 3,
            }
        }
    }
}
