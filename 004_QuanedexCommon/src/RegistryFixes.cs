/*
 * Ensures the .NET Framework strong-crypto switch exists under the local machine hive. In a 64-bit
 * process it also sets the switch in the 32-bit view under WOW6432Node. Each path array is walked
 * recursively: every element but the last names a subkey that is opened or created, and the last
 * names the value. Failures, such as missing write access, are swallowed per path.
 */
using System;
using Microsoft.Win32;

namespace Quanedex.Common;

public static class RegistryFixes
{
    public static void Apply()
    {
        // see https://github.com/nhibernate/nhibernate-core/blob/master/src/NHibernate/nhibernate.systemnethttp.md
        // see https://techcommunity.microsoft.com/t5/networking-blog/support-for-tls-1-1-and-tls-1-2-in-net-framework-4-5/ba-p/2488205
        Apply(Registry.LocalMachine, new[] { "SOFTWARE", "Microsoft", ".NETFramework", "v4.0.30319", "SchUseStrongCrypto" }, 1, RegistryValueKind.DWord);
        if (Environment.Is64BitProcess)
        {
            Apply(Registry.LocalMachine, new[] { "SOFTWARE", "WOW6432Node", "Microsoft", ".NETFramework", "v4.0.30319", "SchUseStrongCrypto" }, 1, RegistryValueKind.DWord);
        }
    }

    private static void Apply(RegistryKey key, string[] path, object value, RegistryValueKind kind)
    {
        try
        {
            Apply(key, path, 0, value, kind);
        }
        catch (Exception)
        {
            // ignore
        }
    }

    private static void Apply(RegistryKey key, string[] path, int pathOffset, object value, RegistryValueKind kind)
    {
        if (pathOffset >= path.Length)
        {
            throw new Exception("BUG: Pfadoffset ungültig");
        }

        // Example: the five-element path opens keys at offsets 0 to 3 and treats offset 4 as the
        // value name.
        if (pathOffset == path.Length - 1)
        {
            var valueName = path[pathOffset];
            // An existing value is left as it is, whatever its content, so only a missing value is
            // written.
            if (key.GetValue(valueName) == null)
            {
                key.SetValue(valueName, value, kind);
            }
        }
        else
        {
            var subKeyName = path[pathOffset];
            // CreateSubKey opens or creates each level; each opened key is disposed after use.
            using (var subKey = key.CreateSubKey(subKeyName)!)
            {
                Apply(subKey, path, pathOffset + 1, value, kind);
            }
        }
    }
}
