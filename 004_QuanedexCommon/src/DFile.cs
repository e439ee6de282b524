/*
 * Path and file-system helpers, most of which catch exceptions and report failure as false or an
 * empty string. Deleting and moving reset file attributes first so read-only files do not block
 * them. MoveDir tries one Directory.Move; when that throws, MoveDir2 moves files one at a time
 * through MoveFile and advances the optional progress sink once per file.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Quanedex.Common
{
    public static class DFile
    {
        public static Encoding EncodingISO = System.Text.Encoding.GetEncoding("ISO-8859-1");

        public static string DirSeparator = Path.DirectorySeparatorChar.ToString();
        public static string AltDirSeparator = Path.AltDirectorySeparatorChar.ToString();

        /// <summary>
        /// Null or empty input is returned unchanged; "C:\data" becomes "C:\data\", and a path
        /// already ending in either separator stays as is.
        /// </summary>
        [return: NotNullIfNotNull("dir")]
        public static string AddDirSeparator(string dir)
        {
            if (!string.IsNullOrEmpty(dir))
                if (!dir.EndsWith(DirSeparator) && !dir.EndsWith(AltDirSeparator))
                    dir += DirSeparator;
            return dir;
        }

        /// <summary>
        /// A path counts as valid only if it contains a colon and Path.GetFullPath accepts it, so
        /// relative paths return false; any exception, including from null, also yields false.
        /// </summary>
        public static bool IsPathValid(string dir)
        {
            try
            {
                if (!dir.Contains(":"))
                    return false;
                Path.GetFullPath(dir);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string DelInvalidFilenameChars(string file)
        {
            char[] invalids = Path.GetInvalidFileNameChars();
            try
            {
                int res;
                // Removes the first invalid character and searches again until none remain; with
                // '?' and '*' invalid, "a?b*c" becomes "abc". Null input yields an empty string.
                while ((res = file.IndexOfAny(invalids)) >= 0)
                    file = file.Remove(res, 1);
                return file;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string ReplaceInvalidFilenameChars(string file, string newString)
        {
            char[] invalids = Path.GetInvalidFileNameChars();
            if (newString != null && newString.IndexOfAny(invalids) >= 0)
                return file; // return old string on attempt to introduce invalid char into new string
            try
            {
                int res;
                // Each pass replaces every occurrence of the first invalid character, so "a:b:c"
                // with "_" becomes "a_b_c" in one pass; a null or empty newString removes the
                // characters. The check above keeps replacements free of invalid characters, so
                // the loop ends.
                while ((res = file.IndexOfAny(invalids)) >= 0)
                    file = file.Replace(file[res].ToString(), newString);
                return file;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static void ResetFileAttributes(string file)
        {
            try
            {
                // Setting only Archive clears ReadOnly, Hidden and System, so a later delete is
                // not refused.
                File.SetAttributes(file, FileAttributes.Archive);
            }
            catch { }
        }

        public static void ResetFileAttributes(string dir, bool subdirs)
        {
            try
            {
                // If enumeration throws, no file is reset; directories keep their own attributes.
                string[] files = Directory.GetFiles(dir, "*", subdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                    ResetFileAttributes(file);
            }
            catch { }
        }

        public static bool CanWriteFile(string file)
        {
            try
            {
                // OpenWrite uses OpenOrCreate, so a missing file is created empty by this check.
                File.OpenWrite(file).Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool MoveFile(string srcfile, string dstfile)
        {
            if (!File.Exists(srcfile))
                return false;
            try
            {
                // File.Move does not overwrite, so an existing destination is deleted first; if
                // that fails, Move throws and false is returned.
                if (Directory.Exists(Path.GetDirectoryName(dstfile)))
                    // delete the destination file only if its dir exists (otherwise a directory substitution problem is looming...)
                    DelFile(dstfile);
                else
                    Directory.CreateDirectory(Path.GetDirectoryName(dstfile));
                File.Move(srcfile, dstfile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool DelFile(string file)
        {
            if (!File.Exists(file))
                return true;
            try
            {
                // File.Delete throws on read-only files, hence the reset first.
                ResetFileAttributes(file);
                File.Delete(file);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool CreateDir(string dir)
        {
            if (Directory.Exists(dir))
                return true;

            try
            {
                Directory.CreateDirectory(dir);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool MoveDir(string srcdir, string dstdir, IDProgress? progress)
        {
            if (!Directory.Exists(srcdir))
                return false;

            try
            {
                // Directory.Move throws, for example, when the destination exists or lies on
                // another volume; the catch then moves file by file.
                Directory.Move(srcdir, dstdir);
                if (progress != null)
                {
                    progress.Init(1);
                    progress.SetProgress();
                }
                return true;
            }
            catch
            {
                // init progress if everything went wrong...
                if (progress != null)
                    progress.Init(Directory.GetFiles(srcdir, "*", SearchOption.AllDirectories).Length);
                // ...and give the progressbar a chance to update
                if (MoveDir2(srcdir, dstdir, progress))
                {
                    // Reached only when every file moved, so the source holds no files; DelDir's
                    // result is not checked.
                    DelDir(srcdir);
                    return true;
                }
                else
                    return false;
            }
        }
        /// <summary>
        /// &amp;= keeps going after a failed entry so as much as possible is moved, returning false
        /// if any failed; MoveFile creates destination folders as needed.
        /// </summary>
        private static bool MoveDir2(string srcdir, string dstdir, IDProgress? progress)
        {
            dstdir = AddDirSeparator(dstdir);
            bool retval = true;
            string[] objs = Directory.GetFileSystemEntries(srcdir);
            foreach (string obj in objs)
            {
                if (Directory.Exists(obj))
                    retval &= MoveDir2(obj, dstdir + Path.GetFileName(obj), progress);
                else
                {
                    retval &= MoveFile(obj, dstdir + Path.GetFileName(obj));
                    if (progress != null)
                        progress.SetProgress();
                }
            }
            return retval;
        }

        public static bool DelDir(string dir)
        {
            try
            {
                // Resetting every file below dir keeps read-only files from failing the recursive
                // delete.
                ResetFileAttributes(dir, true);
                Directory.Delete(dir, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
