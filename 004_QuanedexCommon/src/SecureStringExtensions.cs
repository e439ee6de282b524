/*
 * Converts a SecureString to a plain managed string and returns null for null. The copy passes
 * through an unmanaged BSTR, which is zeroed and freed even when conversion throws.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

namespace Quanedex.Common;

public static class SecureStringExtensions
{
    [return: NotNullIfNotNull("value")]
    internal static string? ToUnsecureString(this SecureString? value)
    {
        if (value is null)
        {
            return null;
        }

        // https://stackoverflow.com/a/818626/
        var ptr = Marshal.SecureStringToBSTR(value);
        try
        {
            return Marshal.PtrToStringBSTR(ptr);
        }
        finally
        {
            Marshal.ZeroFreeBSTR(ptr);
        }
    }
}
