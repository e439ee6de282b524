namespace Quanedex.Common
{
    public static class DFormat
    {
        /// <summary>
        /// Whitespace am Anfang und Ende entfernen sowie doppelte Spaces zwischendurch.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string Trim(string s)
        {
            s = s.Trim();
            // The search starts after index 0, but s is already trimmed, so a double space can
            // never sit at the start.
            while (s.IndexOf("  ") > 0)
                s = s.Replace("  ", " ");
            return s;
        }

        public static bool CompareByteArray(byte[]? array1, byte[]? array2)
        {
            if (array1 == null || array2 == null || array1.Length != array2.Length)
                return false;
            for (int i = 0; i < array1.Length; i++)
                if (array1[i] != array2[i])
                    return false;
            return true;
        }

        public static byte[] ToByteArray(string? s) => s == null ? new byte[0] : DFile.EncodingISO.GetBytes(s);

        public static byte[] ToByteArray(int value)
        {
            byte[] retval = new byte[4];
            // Little-endian byte order, so 0x01020304 gives {4,3,2,1}. ToInt reverses this.
            for (int i = 0; i < 4; i++)
                retval[i] = (byte)(value >> (i*8));
            return retval;
        }

        public static byte[] ToByteArray(long value)
        {
            byte[] retval = new byte[8];
            for (int i = 0; i < 8; i++)
                retval[i] = (byte)(value >> (i*8));
            return retval;
        }

        public static int ToInt(byte[]? value)
        {
            // Arrays that are null or too short give 0, and extra bytes after the fourth are
            // ignored.
            if (value == null || value.Length < 4)
                return 0;
            int retval = 0;
            for (int i = 0; i < 4; i++)
                retval |= value[i] << (i * 8);
            return retval;
        }

        public static int ToInt(object obj)
        {
            // A value that cannot be parsed gives 0, and a null obj throws.
            int.TryParse(obj.ToString(), out int retval);
            return retval;
        }

        /// <summary>
        /// String in INT umwandeln, fehlerhafte Strings werden zu
        /// 0.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static int ToInt(string s)
        {
            int.TryParse(s, out int retval);
            return retval;
        }

        public static int ToInt(string s, int min, int max)
        {
            int val = ToInt(s);
            if (val < min)
                return min;
            else if (val > max)
                return max;
            else
                return val;
        }

        public static uint ToUInt(string s)
        {
            uint.TryParse(s, out uint retval);
            return retval;
        }

        public static long ToLong(byte[]? value)
        {
            if (value == null || value.Length < 8)
                return 0;
            long retval = 0;
            for (int i = 0; i < 8; i++)
                retval |= ((long)value[i]) << (i*8);
            return retval;
        }

        public static string ToString(string s, int min, int max)
        {
            int val = ToInt(s);
            if (val < min)
                return min.ToString();
            else if (val > max)
                return max.ToString();
            else
                return val.ToString();
        }

        /// <summary>
        /// Converts a filesize (probably given in bytes) to an appropriate
        /// for display in format "n MB" or "n GB" (for faster reading in
        /// big numbers, as byte-numbers are hard to read).
        /// </summary>
        /// <param name="size">Filesize in bytes</param>
        /// <returns>filesize in MB or GB</returns>
        public static string ToFileSize(long size)
        {
            // Integer division truncates, so 1.5 GB shows as "1 GB" and anything under 1 MB shows
            // as "0 MB".
            if (size < 1024 * 1024 * 1024)
                return (size / 1024 / 1024).ToString() + " MB";
            else
                return (size / 1024 / 1024 / 1024).ToString() + " GB";
        }
    }
}
