/*
 * Copies a string character by character into a SecureString and makes it read-only; a null string
 * gives null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace Quanedex.Security
{
    public static class SecureStringExtensions
    {
        [return: NotNullIfNotNull("value")]
        public static SecureString? ToSecureString(this string? value)
        {
            if (value is null)
                return null;
            var result = new SecureString();
            foreach (var c in value)
                result.AppendChar(c);
            result.MakeReadOnly();
            return result;
        }
    }
}
