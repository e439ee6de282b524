using System;

namespace Eve.Uebertragung.Support
{
    public class NumberUtils
    {
        /// <summary>
        /// One generator for all calls, so calls in quick succession do not share a seed.
        /// </summary>
        private static readonly Random Zufall = new Random();

        /// <summary>
        /// Local time in 24-hour format, plus a random number and the postfix; so the id is not
        /// strictly unique, and its length varies with the digit counts.
        /// </summary>
        public static string GetUniqueId(int postfix)
        {
            string siAufloesung = DateTime.Now.ToString("yyyyMMddHHmmssffff");

            string signum;
            lock (Zufall)
            {
                signum = Zufall.Next(0, int.MaxValue).ToString();
            }
            
            string sender     = siAufloesung + signum + postfix;

            return sender;
        }
        /// <summary>
        /// Both random numbers come from the shared generator.
        /// </summary>
        public static string GetUniqueId()
        {
            string siAufl   = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            string signum, abruf;
            lock (Zufall)
            {
                signum = Zufall.Next(0, int.MaxValue).ToString();
                abruf  = Zufall.Next(0, int.MaxValue).ToString();
            }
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
