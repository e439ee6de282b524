using System.IO;
using System.Linq;

namespace Quanedex.ApplicationManagement
{
    /// <summary>
    /// Checked before each write or delete: the path must be absolute, must not climb with "..",
    /// must not be a link (reparse point), and must not name a folder where a file is expected or
    /// the other way round.
    /// </summary>
    public static class SafeAccess
    {
        public static void ValidatePath(string path, bool isDirectory)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(path))
                throw Violation(path, "kein gültiger absoluter Pfad");

            if (path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(x => x == ".."))
                throw Violation(path, "enthält \"..\"");

            if (!File.Exists(path) && !Directory.Exists(path))
                return;

            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw Violation(path, "ist eine Verknüpfung");
            if (((attributes & FileAttributes.Directory) != 0) != isDirectory)
                throw Violation(path, isDirectory ? "ist kein Verzeichnis" : "ist ein Verzeichnis");
        }

        static ApplicationManagementException Violation(string path, string reason)
        {
            return new ApplicationManagementException(ErrorCode.SecurityViolation, $"Zugriff auf {path} verweigert: {reason}");
        }
    }
}
