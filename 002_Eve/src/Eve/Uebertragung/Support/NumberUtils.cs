using System;

namespace Eve.Uebertragung.Support
{
    public class NumberUtils
    {
        /// <summary>
        /// Local time, 12-hour format without an AM/PM marker, plus a random number and the
        /// postfix; so the id is not strictly unique, and its length varies with the digit counts.
        /// </summary>
        public static string GetUniqueId(int postfix)
        {
            string siAufloesung = DateTime.Now.ToString("yyyyMMddhhmmssffff");

            string signum  = new Random()
                                     .Next(0, int.MaxValue).ToString();
            
            string sender     = siAufloesung + signum + postfix;

            return sender;
        }
        /// <summary>
        /// Both random numbers come from one generator; two calls in quick succession can yield the
        /// same values.
        /// </summary>
        public static string GetUniqueId()
        {
            string siAufl   = DateTime.Now.ToString("yyyyMMddhhmmssffff");
            Random zahlll   = new Random();

            string signum   = zahlll.Next(0, int.MaxValue).ToString();
            string abruf    = zahlll.Next(0, int.MaxValue).ToString();
            string asAufl   = siAufl + signum + abruf;

            return asAufl;
        }

        /// <summary>
        /// With line breaks, Convert inserts one every 76 characters.
        /// </summary>
        public static string GetBase64String(byte[] data, bool withLineBreaks)
        {
            var lineBreaks = withLineBreaks
                ? Base64FormattingOptions.InsertLineBreaks
                : Base64FormattingOptions.None;

            return Convert.ToBase64String(data, 0, data.Length, lineBreaks);
        }

        public static string GetBase64String(byte[] data)
        {
            return GetBase64String(data, false);
        }

    }


}
