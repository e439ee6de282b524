using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal static class PInvoke
    {
        [DllImport("KERNEL32.dll", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        internal static extern uint GetPrivateProfileString(Foundation.PCWSTR lpAppName, Foundation.PCWSTR lpKeyName, Foundation.PCWSTR lpDefault, Foundation.PWSTR lpReturnedString, uint nSize, Foundation.PCWSTR lpFileName);

        [System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        internal static unsafe uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, Span<char> lpReturnedString, string lpFileName)
        {
            fixed (char* lpFileNameLocal = lpFileName)
            {
                fixed (char* lpReturnedStringLocal = lpReturnedString)
                {
                    fixed (char* lpDefaultLocal = lpDefault)
                    {
                        fixed (char* lpKeyNameLocal = lpKeyName)
                        {
                            fixed (char* lpAppNameLocal = lpAppName)
                            {
                                return GetPrivateProfileString(lpAppNameLocal, lpKeyNameLocal, lpDefaultLocal, lpReturnedStringLocal, (uint)lpReturnedString.Length, lpFileNameLocal);
                            }
                        }
                    }
                }
            }
        }
    }
}
