using System.Text;

namespace Eve.MeldeDaten
{
    public static class EveConvert
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Decodes message data: UTF-8 when it starts with a UTF-8 byte order mark, otherwise ISO-8859-1,
        /// the character set of DEÜV files.
        /// </summary>
        public static string GetStringFromByteArray(byte[] data)
        {
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            return Latin1.GetString(data);
        }

        internal static byte[] GetByteArrayFromString(string text)
        {
            return Latin1.GetBytes(text);
        }
    }
}
