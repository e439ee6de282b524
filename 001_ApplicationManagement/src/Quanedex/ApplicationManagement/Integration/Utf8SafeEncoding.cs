using System;
using System.Text;

namespace Quanedex.ApplicationManagement.Integration
{
    /// <summary>
    /// Carries any text as one console line: the UTF-8 bytes in base64, so neither line breaks nor
    /// the console's code page can change it.
    /// </summary>
    public static class Utf8SafeEncoding
    {
        public static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        public static string Decode(string encoded) => Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
    }
}
