/*
 * Writes status, reboot requests and update errors to standard output as one-line ##dlverctl_
 * markers, passing each message's text through Utf8SafeEncoding.Encode.
 */
using System;

namespace Quanedex.ApplicationManagement.Integration
{
    public static class ToolOutput
    {
        public static void SetStatus(string status)
        {
            Console.WriteLine("##dlverctl_set_status " + Utf8SafeEncoding.Encode(status));
        }

        public static void RequireReboot()
        {
            // Carries no payload, so only the marker is written.
            Console.WriteLine("##dlverctl_require_reboot");
        }

        public static void CancelWithError(string error)
        {
            Console.WriteLine("##dlverctl_update_error " + Utf8SafeEncoding.Encode(error));
        }
    }
}
