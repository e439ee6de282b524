/*
 * Reads string values from an INI file through the Win32 GetPrivateProfileString call, which
 * yields the default when the key or file is missing. GetString rents a pooled buffer and doubles
 * it until the value fits.
 */
using System;
using System.Buffers;
using Windows.Win32;

namespace Quanedex.Common
{
    public class DIniFileNative
    {
        public DIniFileNative(string iniPath) => IniFileName = iniPath;

        public string IniFileName { get; }

        public string GetValue(string section, string key) => GetValue(section, key, string.Empty);

        public string GetValue(string section, string key, string defaultValue) => GetString(section, key, defaultValue);

        /// <summary>
        /// Get string with key in section from INI file; on error return default value
        /// </summary>
        private string GetString(string section, string key, string defaultValue)
        {
            // At least 20 characters, or twice the default's length, since the default may be
            // copied in.
            int capacity = Math.Max(20, defaultValue.Length * 2);
            char[] buffer = ArrayPool<char>.Shared.Rent(capacity);
            try
            {
                // Grow the buffer until the value fits into it
                Span<char> chars = buffer.AsSpan();
                while (true)
                {
                    int charCountWritten = (int)PInvoke.GetPrivateProfileString(section, key, defaultValue, chars, IniFileName);
                    // A truncated value makes the call return the buffer size minus one, so a
                    // smaller count means it fit.
                    if (charCountWritten < chars.Length - 1)
                    {
                        chars = chars.Slice(0, charCountWritten);
                        break;
                    }

                    capacity = chars.Length * 2;
                    // The old array is returned before renting a larger one, so finally returns
                    // only the current buffer.
                    ArrayPool<char>.Shared.Return(buffer);
                    buffer = ArrayPool<char>.Shared.Rent(capacity);
                    chars = buffer.AsSpan();
                }

                return chars.ToString();
            }
            finally
            {
                ArrayPool<char>.Shared.Return(buffer);
            }
        }
    }
}
