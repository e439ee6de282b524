using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Eve.Connect.Mapi
{
    /// <summary>
    /// Sends a mail through the user's mail program with Simple MAPI (MAPI32.dll, Windows only):
    /// collect recipients and attachments, then send with or without the mail program's dialog.
    /// </summary>
    public class MAPI
    {
        private const int MapiLogonUi = 0x00000001;
        private const int MapiDialog = 0x00000008;
        private const int MapiTo = 1;

        private static readonly string[] Errors =
        {
            "OK", "Abbruch durch den Benutzer", "Allgemeiner MAPI-Fehler", "Anmeldung fehlgeschlagen", "Datenträger voll",
            "Nicht genügend Speicher", "Zugriff verweigert", "-", "Zu viele Sitzungen", "Zu viele Dateien",
            "Zu viele Empfänger", "Anhang nicht gefunden", "Anhang konnte nicht geöffnet werden", "Anhang konnte nicht geschrieben werden",
            "Unbekannter Empfänger", "Falscher Empfängertyp", "Keine Nachrichten", "Ungültige Nachricht", "Text zu groß",
            "Ungültige Sitzung", "Typ nicht unterstützt", "Empfänger nicht eindeutig", "Nachricht in Verwendung", "Netzwerkfehler",
            "Ungültige Bearbeitungsfelder", "Ungültige Empfänger", "Nicht unterstützt"
        };

        private readonly List<MapiRecipDesc> _recipients = new List<MapiRecipDesc>();
        private readonly List<(string displayName, string path)> _attachments = new List<(string, string)>();
        private int _lastError;

        public void AddRecipientTo(string address)
        {
            _recipients.Add(new MapiRecipDesc { recipClass = MapiTo, name = address, address = "SMTP:" + address });
        }

        public void AddAttachment(string displayName, string path)
        {
            _attachments.Add((displayName, path));
        }

        /// <summary>Opens the mail in the mail program's window; returns the MAPI result, 0 on success.</summary>
        public int SendMailPopup(string subject, string body) => SendMail(subject, body, MapiLogonUi | MapiDialog);

        /// <summary>Sends the mail without a window; returns the MAPI result, 0 on success.</summary>
        public int SendMailDirect(string subject, string body) => SendMail(subject, body, MapiLogonUi);

        public string GetLastError()
        {
            return _lastError >= 0 && _lastError < Errors.Length
                ? "MAPI-Fehler " + _lastError + ": " + Errors[_lastError]
                : "MAPI-Fehler " + _lastError;
        }

        private int SendMail(string subject, string body, int flags)
        {
            var message = new MapiMessage { subject = subject, noteText = body };
            var recipients = CopyOut(_recipients);
            var files = CopyOut(_attachments.ConvertAll(x => new MapiFileDesc { position = -1, name = x.displayName, path = x.path }));
            try
            {
                message.recips = recipients;
                message.recipCount = _recipients.Count;
                message.files = files;
                message.fileCount = _attachments.Count;
                _lastError = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, flags, 0);
            }
            finally
            {
                Free<MapiRecipDesc>(recipients, _recipients.Count);
                Free<MapiFileDesc>(files, _attachments.Count);
            }
            return _lastError;
        }

        private static IntPtr CopyOut<T>(List<T> items)
        {
            if (items.Count == 0)
                return IntPtr.Zero;
            var size = Marshal.SizeOf(typeof(T));
            var block = Marshal.AllocHGlobal(size * items.Count);
            for (var i = 0; i < items.Count; i++)
                Marshal.StructureToPtr(items[i], block + i * size, false);
            return block;
        }

        private static void Free<T>(IntPtr block, int count)
        {
            if (block == IntPtr.Zero)
                return;
            var size = Marshal.SizeOf(typeof(T));
            for (var i = 0; i < count; i++)
                Marshal.DestroyStructure(block + i * size, typeof(T));
            Marshal.FreeHGlobal(block);
        }

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiFileDesc
        {
            public int reserved;
            public int flags;
            public int position;
            public string path;
            public string name;
            public IntPtr type;
        }
    }
}
