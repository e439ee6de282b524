/*
 * Collects static helpers for the application. It exposes the Eve session factory and instance,
 * and it resets per-action state (operation id, proxy password, MAPI warning flag). It reads
 * certificate properties from several sources: most are wrapped in an EveCertStore entry for
 * CertStoreDatabase, while ELSTER certificates are read directly. It sends mail with up to two
 * attachments through MAPI by way of temporary files, finds report files in year- or month-named
 * subfolders with the group folder as fallback, marks FastReport pages as preliminary, and maps
 * procedure codes to display labels. AppWindow is a WPF window whose constructor only calls
 * InitializeComponent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows;
using Quanedex.Elster.Eric;
using Eve;
using Eve.Connect.Mapi;
using Eve.Crypt;
using NHibernate;
using Quanedex.Entities;
using QUANEDEX.Olump.ConfigPage.HealthInsuranceFundCert;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using Eve.Exception;

namespace QUANEDEX.Olump
{
    public class App
    {
        /// <summary>
        /// Both properties are expression-bodied, so every access reads EveMain's static members
        /// again and nothing is cached in App.
        /// </summary>
        public static ISessionFactory SessionFactory => global::Eve.EveMain.SessionFactory;
        public static EveMain Eve => global::Eve.EveMain.Instance;
        /// <summary>
        /// Starts a fresh operation id on the Eve instance. It clears the shared proxy password so
        /// an earlier one is not reused, and it turns the MAPI warning back on.
        /// </summary>
        internal static void StartAction()
        {
            Eve.CreateNewOperationId();
            ProxyPassword = null;
            ShowMapiWarning = true;
        }

        /// <summary>
        /// Shared by all callers of App and null after StartAction until something assigns it.
        /// </summary>
        internal static SecureString ProxyPassword;

        /// <summary>
        /// Defaults to false until StartAction sets it to true.
        /// </summary>
        internal static bool ShowMapiWarning;


        /// <summary>
        /// Ermittelt die Zertifikateigenschaften
        /// </summary>
        /// <param name="customerCert">EveCertStore</param>
        /// <returns>Zertifikatinformationen</returns>
        public static CertInfoPoco GetCertInfo(EveCertStore customerCert)
        {
            // A missing entry is rejected here with a CertStoreException instead of being handed
            // to CertStoreDatabase.
            if (customerCert == null)
                throw new CertStoreException("Zertifikat nicht hinterlegt.");
            return CertStoreDatabase.GetCertInfo(customerCert);
        }

        /// <summary>
        /// Ermittelt die Zertifikateigenschaften
        /// </summary>
        /// <param name="sender">AbsenderOnlineversand</param>
        /// <param name="p12Data">ByteArray des P12 Zertifikats</param>
        /// <param name="password">Passwort des P12 Zertifikats</param>
        /// <returns>Zertifikatinformationen</returns>
        public static CertInfoPoco GetCertInfo(AbsenderOnlineversand sender, byte[] p12Data, SecureString password)
        {
            // Wraps the raw P12 bytes and the password in a new EveCert entry with status Unknown.
            // CertStoreDatabase.GetCertInfo can then read it like a stored entry. The password is
            // stored in the form produced by CertStoreDatabase.EncryptPassword.
            EveCertStore customerCert = CertStoreDatabase.CreateCert(sender, CertStoreEntryType.EveCert, EveCertStoreStatus.Unknown);
            customerCert.CertStoreBlob = p12Data;
            customerCert.CertStorePwd = CertStoreDatabase.EncryptPassword(password);
            return CertStoreDatabase.GetCertInfo(customerCert);
        }

        /// <summary>
        /// Ermittelt die Zertifikateigenschaften
        /// </summary>
        /// <param name="sender">AbsenderOnlineversand</param>
        /// <returns>Zertifikatinformationen</returns>
        public static CertInfoPoco GetCertInfo(AbsenderOnlineversand sender, X509Certificate2 pfx)
        {
            EveCertStore customerCert = CertStoreDatabase.CreateCert(sender, CertStoreEntryType.EveCert, EveCertStoreStatus.Unknown);
            // Export with X509ContentType.Cert yields only the public certificate without a
            // private key, so the entry gets no password.
            customerCert.CertStoreBlob = pfx.Export(X509ContentType.Cert);
            customerCert.CertStorePwd = null;
            return CertStoreDatabase.GetCertInfo(customerCert);
        }

        /// <summary>
        /// Ermittelt die Zertifikateigenschaften
        /// </summary>
        /// <param name="sender">AbsenderOnlineversand</param>
        /// <returns>Zertifikatinformationen</returns>
        public static CertInfoPoco GetCertInfo(AbsenderOnlineversand sender, EveCertificateInfo elsterCert)
        {
            // Only the encryption certificate's properties are used. Both dates must match
            // "yyyyMMddHHmmssK" exactly: fourteen digits followed by an optional zone designator.
            // Otherwise ParseExact throws a FormatException. The key bit length is cast to int.
            EricHoleZertifikatEigenschaften elster = elsterCert.GetCertificateProperties();
            return new CertInfoPoco
            {
                PubKeySize = (int) elster.Verschluesselungszertifikateigenschaften.PublicKeyBitLength,
                SigAlgo = elster.Verschluesselungszertifikateigenschaften.Signaturalgorithmus,
                StartDatum = DateTime.ParseExact(elster.Verschluesselungszertifikateigenschaften.AusgestelltAm, "yyyyMMddHHmmssK", CultureInfo.InvariantCulture),
                EndDatum = DateTime.ParseExact(elster.Verschluesselungszertifikateigenschaften.GueltigBis, "yyyyMMddHHmmssK", CultureInfo.InvariantCulture)
            };
        }


        /// <summary>
        /// Anlegen des Itsg Zertifikats
        /// </summary>
        public static bool CreateItsgCert(Window owner, AbsenderOnlineversand absender)
        {
            // ShowDialog returns a nullable bool, so comparing with true turns both false and null
            // into false.
            var frm = new CreateCertV2 { Owner = owner };

            // True only when the dialog placed the application.
            return frm.ShowDialog() == true;
        }


        /// <summary>
        /// Passes every argument unchanged to SendMailMAPI.
        /// </summary>
        public static void SendMail(string mailAddressFrom, string mailAddressTo, string subject, string fileName1, byte[] fileData1, string fileName2, byte[] fileData2, bool withPopup)
        {
            SendMailMAPI(mailAddressFrom, mailAddressTo, subject, fileName1, fileData1, fileName2, fileData2, withPopup);
        }

        /// <summary>
        /// Creates temporary attachment files, sends the mail as a popup or directly, and removes
        /// the temporary files afterwards.
        /// </summary>
        public static void SendMailMAPI(string mailAddressFrom, string mailAddressTo, string subject, string fileName1, byte[] fileData1, string fileName2, byte[] fileData2, bool withPopup)
        {
            #region MAPI

            // The recipient is added before any attachment, and the MAPI object lives only for
            // this call.
            MAPI mapi = new MAPI();
            mapi.AddRecipientTo(mailAddressTo);
            List<string> tempFiles = new List<string>();
            try
            {
                // Pairs with a null or empty file name are dropped, so passing only fileName1
                // yields one attachment. The byte arrays themselves are not checked.
                List<KeyValuePair<string, byte[]>> inputFiles = new List<KeyValuePair<string, byte[]>>
                {
                    new KeyValuePair<string, byte[]>(fileName1, fileData1),
                    new KeyValuePair<string, byte[]>(fileName2, fileData2),
                }.Where(x => !string.IsNullOrEmpty(x.Key)).ToList();

                foreach (KeyValuePair<string, byte[]> input in inputFiles)
                {
                    // GetTempFileName creates an empty uniquely named file. The path is recorded
                    // before writing so the finally block also removes it if WriteAllBytes fails.
                    string tempFile = Path.GetTempFileName();
                    tempFiles.Add(tempFile);
                    File.WriteAllBytes(tempFile, input.Value);
                    // The attachment keeps the caller's file name as its display name while its
                    // content comes from the temporary path.
                    mapi.AddAttachment(input.Key, tempFile);
                }
                // A nonzero result from either send method becomes an EMailException carrying
                // MAPI's last error text and the code 40.
                if (withPopup)
                {
                    if (mapi.SendMailPopup(subject, string.Empty) != 0)
                        throw new EMailException(mapi.GetLastError(), 40);
                }
                else
                {
                    if (mapi.SendMailDirect(subject, string.Empty) != 0)
                        throw new EMailException(mapi.GetLastError(), 40);
                }
            }
            finally
            {
                // Runs whether sending succeeded or threw, so no temporary attachment is left
                // behind. A failing Delete here would replace any earlier exception.
                foreach (string file in tempFiles)
                {
                    File.Delete(file);
                }
            }

            #endregion
        }

        /// <summary>
        /// The name is prefixed with "QUANEDEX.Olump." and must match the manifest resource name.
        /// GetManifestResourceStream returns null when no such resource exists, and the caller owns
        /// and disposes the stream.
        /// </summary>
        internal static Stream GetResourceStream(string name)
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            string resourcePath = $"QUANEDEX.Olump.{name}";
            return myAssembly.GetManifestResourceStream(resourcePath);
        }

        /// <summary>
        /// Looks in Data/Reports/reportGroup next to the executing assembly. With subfolders 2019,
        /// 2021 and 2023 and year 2022, it checks 2021, then 2019, then the group folder itself. It
        /// returns the first path where the file exists, or null.
        /// </summary>
        public static string GetReportForYear(int year, string reportGroup, string reportFileName)
        {
            string basePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Reports", reportGroup);
            if (!Directory.Exists(basePath))
                return null;
            // Only subfolders whose names parse as integers are used, so a folder such as "old" is
            // never searched.
            List<KeyValuePair<int, string>> dictionary = Directory.GetDirectories(basePath)
                .Where(dirName => int.TryParse(Path.GetFileName(dirName), out var _))
                .Select(dirName => new { dirName, dirYear = int.Parse(Path.GetFileName(dirName)) })
                .OrderBy(b => b.dirYear)
                .Select(b => new KeyValuePair<int, string>(b.dirYear, b.dirName))
                .ToList();
            List<string> dirs = new List<string>();
            if (dictionary.Any())
            {
                dirs.AddRange(dictionary.Where(x => x.Key <= year).OrderByDescending(x => x.Key).Select(x => x.Value));
            }
            // The group folder is appended last, so it serves only as the fallback after every
            // matching year folder.
            dirs.Add(basePath);

            foreach (string dir in dirs)
            {
                string dirFile = Path.Combine(dir, reportFileName);
                if (File.Exists(dirFile))
                    return dirFile;
            }
            return null;

        }


        /// <summary>
        /// Ermittelt den passenden Report. Geprüft werden die Verzeichnisse (JJJJMM oder JJJJ, letzteres als Januar des Jahres)
        /// bis einschließlich zum angegebenen Monat, beginnend mit dem jüngsten, danach das Hauptverzeichnis.
        /// </summary>
        /// <param name="date">Datum, dessen Monat maßgeblich ist</param>
        /// <param name="reportGroup"></param>
        /// <param name="reportFileName"></param>
        /// <returns>Pfad des Reports oder null</returns>
        public static string GetReportForMonth(DateTime date, string reportGroup, string reportFileName)
        {
            string basePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Reports", reportGroup);
            if (!Directory.Exists(basePath))
                return null;
            // Encodes the month as YYYYMM, so a date in March 2022 becomes 202203.
            int currentMonth = date.Year * 100 + date.Month;
            List<KeyValuePair<int, string>> dictionary = Directory.GetDirectories(basePath)
                .Where(dirName => int.TryParse(Path.GetFileName(dirName), out var _))
                .Select(dirName => new { dirName, dirYearMonth = int.Parse(Path.GetFileName(dirName)) })
                .OrderBy(b => b.dirYearMonth)
                .Select(b => new KeyValuePair<int, string>(b.dirYearMonth < 10000 ? b.dirYearMonth * 100 + 1 : b.dirYearMonth, b.dirName))
                .ToList();
            List<string> dirs = new List<string>();
            if (dictionary.Any())
            {
                // Folders up to and including the current month are tried newest first, and the
                // group folder follows as the fallback.
                dirs.AddRange(dictionary.Where(x => x.Key <= currentMonth).OrderByDescending(x => x.Key).Select(x => x.Value));
            }
            dirs.Add(basePath);

            foreach (string dir in dirs)
            {
                string dirFile = Path.Combine(dir, reportFileName);
                if (File.Exists(dirFile))
                    return dirFile;
            }
            return null;
        }

        /// <summary>
        /// Switches the watermark on or off for every page. When deactivated, the text and style
        /// set earlier stay on the page but are disabled.
        /// </summary>
        internal static void SetWatermarks(FastReport.Report report, bool activate)
        {
            foreach (FastReport.ReportPage page in report.Pages.Cast<FastReport.ReportPage>())
            {
                page.Watermark.Enabled = activate;
                if (activate)
                {
                    page.Watermark.Text = "VORLÄUFIG";
                    page.Watermark.ShowTextOnTop = true;
                    // The bold font is derived from the page's current watermark font, so its
                    // family and size are kept.
                    page.Watermark.Font = new System.Drawing.Font(page.Watermark.Font, System.Drawing.FontStyle.Bold);
                    // Alpha 40 of 255 gives a mostly transparent black, so text drawn on top stays
                    // readable.
                    page.Watermark.TextFill = new FastReport.SolidFill(System.Drawing.Color.FromArgb(40, 0, 0, 0));
                }
            }
        }

        /// <summary>
        /// Several codes share one label, such as the two EEL codes and the three eAU codes, and
        /// any code not listed yields "Unbekannt".
        /// </summary>
        internal static string ToString(EveMeldeDatenVerfahrensKuerzel v)
        {
            switch (v)
            {
                case EveMeldeDatenVerfahrensKuerzel.EVBEITBEK:
                    return "Erstattungen U1/U2";

                case EveMeldeDatenVerfahrensKuerzel.EVBNERHEBK:
                    return "Beitragserhebung";

                case EveMeldeDatenVerfahrensKuerzel.EVBNNACHWK:
                    return "Beitragsnachweis";

                case EveMeldeDatenVerfahrensKuerzel.EVDEUEV:
                    return "DEÜV";


                case EveMeldeDatenVerfahrensKuerzel.EVARBKTOK:
                    return "Arbeitgeberkonto";

                case EveMeldeDatenVerfahrensKuerzel.EVEELELK:
                case EveMeldeDatenVerfahrensKuerzel.EVEELSOK_:
                    return "EEL";

                case EveMeldeDatenVerfahrensKuerzel.EVLNELENAK:
                    return "ELENA";

                case EveMeldeDatenVerfahrensKuerzel.EVLNINDVK:
                    return "Anfrage Vers.-Nr.";

                case EveMeldeDatenVerfahrensKuerzel.EVLNLSTALSVK:
                    return "Lohnsteueranmeldung";

                case EveMeldeDatenVerfahrensKuerzel.EVLNLSTBESCHEIK:
                    return "Lohnsteuerbescheinigung";

                case EveMeldeDatenVerfahrensKuerzel.EVUV_LOHNNACHWK:
                    return "UV-Lohnnachweis";

                case EveMeldeDatenVerfahrensKuerzel.EVRVBEAK:
                    return "rvBEA";

                case EveMeldeDatenVerfahrensKuerzel.EVSVAUSLUNANTRAGK:
                    return "A1-Antrag";

                case EveMeldeDatenVerfahrensKuerzel.EVSVBETA_MELDUNGK:
                    return "Betriebsprüfdatei (euBP)";

                case EveMeldeDatenVerfahrensKuerzel.EVSVAUAUFFORDK:
                case EveMeldeDatenVerfahrensKuerzel.EVSVAUKRANKMELDUNGK:
                case EveMeldeDatenVerfahrensKuerzel.EVSVAURUECKMELDUNGK:
                    return "eAU";

                case EveMeldeDatenVerfahrensKuerzel.DABPVK:
                    return "DaBPV";

                case EveMeldeDatenVerfahrensKuerzel.ZUTRITTSERLAUBNISK:
                    return "DaBPV Rückmeldung";
            }

            return "Unbekannt";
        }
    }

    public partial class AppWindow : Window
    {
        /// <summary>
        /// Loads the window content declared in the markup part of this partial class.
        /// </summary>
        public AppWindow()
        {
            InitializeComponent();
        }
    }
}
