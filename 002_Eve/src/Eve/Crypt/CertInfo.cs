/*
 * Turns a certificate stored as a hex string on an EveAnnahmeAgv into an X509Certificate2 and a
 * CertInfoPoco summary. GetCertInfo reads the validity dates, the time left until expiry as German
 * text from GetPeriod, the serial number and the key and signature algorithms. Each of those three
 * key and signature values falls back to a fixed default when reading it throws. The subject is
 * then split by position into up to four fields.
 */
#nullable enable
using Quanedex.Entities;

using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Eve.Crypt
{
    public static class CertInfo
    {
        /// <summary>
        /// Gives years, months and days between two dates in either order, e.g. 15 Jan 2020 to 10
        /// Mar 2023 is 3 years, 1 month and 23 days.
        /// </summary>
        public static string GetPeriod(DateTime von, DateTime bis)
        {
            var start = von;
            var end = bis;
            if (von > bis)
            {
                start = bis;
                end = von;
            }
            int diaDif = end.Day - start.Day;
            int mesDif = end.Month - start.Month;
            int anoDif = end.Year - start.Year;
            if (diaDif < 0)
            {
                mesDif--;
                var menos = new DateTime(end.Year, end.Month, end.Day);
                menos = menos.AddMonths(-1);
                // When the end day is before the start day, the days are counted from the start
                // day in the month before the end date (its last day when that month is shorter),
                // e.g. 15 Jan to 10 Mar gives 1 month and 23 days, 31 Jan to 1 Mar 1 month and 1 day.
                diaDif = (end - new DateTime(menos.Year, menos.Month, Math.Min(start.Day, DateTime.DaysInMonth(menos.Year, menos.Month)))).Days;
            }
            // A negative month count borrows a year, e.g. 10 Nov 2020 to 5 Feb 2023: days 5 - 10 <
            // 0 gives 26 days and months 2 - 11 - 1 = -10, which becomes 2 months and 2 years.
            if (mesDif >= 0)
            {
                return anoDif + " Jahr(e), " + mesDif + " Monat(e) " + diaDif + " Tag(e)";
            }
            else
            {
                mesDif += 12;
                anoDif--;
                return anoDif + " Jahr(e), " + mesDif + " Monat(e) " + diaDif + " Tag(e)";
            }
        }

        /// <summary>
        /// Reads two hex digits per byte, e.g. "0A1F" gives {0x0A, 0x1F}; the string must have an
        /// even length, or Substring throws on the last lone digit.
        /// </summary>
        private static byte[] HexToBytes(string s)
        {
            var bytes = new byte[s.Length >> 1];
            for (int i = 0; i != s.Length; i += 2)
            {
                bytes[i >> 1] = byte.Parse(s.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return bytes;
        }

        public static X509Certificate2 GetCert(this EveAnnahmeAgv eveAgv)
        {
            return new X509Certificate2(HexToBytes(eveAgv.AgvCert));
        }

        public static CertInfoPoco GetCertInfo(this EveAnnahmeAgv eveAgv)
        {
            return new X509Certificate2(HexToBytes(eveAgv.AgvCert)).GetCertInfo();
        }

        /// <summary>
        /// Runs the selector and returns defaultValue for any exception it throws, so one
        /// unreadable certificate property doesn't fail the whole summary.
        /// </summary>
        public static T? GetCertInfo<T>(Func<T?> selector, T? defaultValue)
        {
            try
            {
                return selector.Invoke();
            }
            catch
            {
                return defaultValue;
            }
        }

        public static CertInfoPoco GetCertInfo(this X509Certificate2 cert)
        {
            // Both dates come as local-time strings and are parsed back with the current culture.
            DateTime start = Convert.ToDateTime(cert.GetEffectiveDateString());
            DateTime expire = Convert.ToDateTime(cert.GetExpirationDateString());

#pragma warning disable SYSLIB0057
            var keySize = GetCertInfo(() => cert.PublicKey.Key.KeySize, 2048);
            var keyAlgo = GetCertInfo(cert.GetKeyAlgorithm, "rsa");

            var signAlgo = GetCertInfo(() => cert.SignatureAlgorithm.FriendlyName, "RSASSA-PSS");
#pragma warning restore SYSLIB0057

            // Laufzeit counts from now to expiry; GetPeriod orders its arguments, so for an
            // expired certificate it gives the time since expiry with no sign.
            var info =
            new CertInfoPoco
            {
                StartDatum = start,
                EndDatum = expire,
                Laufzeit = GetPeriod(DateTime.Now, expire),
                SerienNummer = cert.SerialNumber,
                PubKeySize = keySize,
                PubKeyAlgo = keyAlgo,
                SigAlgo = signAlgo,
                Certificate = cert
            };

            var subject = cert.Subject;

            // Subject parts are taken by position, not by key: the first four comma-separated
            // parts fill CnName, OuBetrNummer, OuFirma and CertOwner with the text after their
            // last '=', and further parts are ignored. A subject with fewer parts leaves the
            // remaining fields null.
            var elements = subject.Split(',');

            for (int i = 0; i < elements.Length; i++)
            {
                var element = elements[i].Split('=');
                switch (i)
                {
                    case 0:
                        info.CnName = element.Last();
                        break;

                    case 1:
                        info.OuBetrNummer = element.Last();
                        break;

                    case 2:
                        info.OuFirma = element.Last();
                        break;

                    case 3:
                        info.CertOwner = element.Last();
                        break;

                    default:
                        break;
                }
            }

            return info;
        }
    }

    /// <summary>
    /// Plain result holder filled by GetCertInfo; CertCountry is not set there.
    /// </summary>
    public class CertInfoPoco
    {
        public string? SerienNummer { get; set; }
        public string? CnName { get; set; }
        public string? OuBetrNummer { get; set; }
        public string? OuFirma { get; set; }
        public string? CertOwner { get; set; }
        public string? CertCountry { get; set; }
        public DateTime StartDatum { get; set; }
        public DateTime EndDatum { get; set; }
        public string? Laufzeit { get; set; }
        public string? PubKeyAlgo { get; set; }
        public int PubKeySize { get; set; }
        public string? SigAlgo { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
#nullable disable
