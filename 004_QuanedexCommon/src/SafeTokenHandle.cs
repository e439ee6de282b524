/*
 * Wraps a Win32 handle so the runtime closes it with CloseHandle on release; zero and minus one
 * count as invalid and are not closed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Quanedex.Common;

/// <summary>
/// The SafeTokenHandle class encapsulates a Win32 handle.
/// </summary>
internal class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    internal static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Used by the interop marshaller, which sets the handle itself; true marks the handle as
    /// owned.
    /// </summary>
    private SafeTokenHandle()
        : base( true )
    {
    }

    internal SafeTokenHandle(IntPtr handle)
        : base( true )
    {
        SetHandle(handle);
    }

    protected override bool ReleaseHandle()
    {
        return CloseHandle(handle);
    }
}
