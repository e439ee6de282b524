/*
 * Collects file paths from directory scans, removes them again, sums their sizes and returns a
 * copy. AddDynDbs adds recognized database, log and update files from one folder and reports
 * whether a complete set is present. GetDataDirectoryVersion classifies a file list by the marker
 * files it holds; DataDirVersion applies it to the current list on every read, so its answer
 * covers all files added so far.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Quanedex.Common
{
    public class DFileCollection
    {
        /// <summary>
        /// Paths are stored exactly as Directory.GetFiles returns them, duplicates included;
        /// removal relies on exact string matches.
        /// </summary>
        private readonly List<string> _files = new List<string>();

        public void Clear() => _files.Clear();

        public void AddFiles(string dir) => AddFiles(dir, "*");

        public void AddFiles(string dir, bool subdirs) => AddFiles(dir, "*", subdirs);

        public void AddFiles(string dir, string searchpattern)
        {
            // A missing directory adds nothing instead of throwing.
            if (Directory.Exists(dir))
                _files.AddRange(Directory.GetFiles(dir, searchpattern, SearchOption.TopDirectoryOnly));
        }

        public void AddFiles(string dir, string searchpattern, bool subdirs)
        {
            if (Directory.Exists(dir))
                _files.AddRange(Directory.GetFiles(dir, searchpattern, subdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
        }

        /// <summary>
        /// Add all DB files in ApplicationData Dir
        /// </summary>
        /// <returns>True if loading FDB is needed (all version 3 DBs available)</returns>
        public bool AddDynDbs(string dbdir, bool subdirs)
        {
            if (!Directory.Exists(dbdir))
                return false;

            // check if version 2 is fully available
            bool version2 = false;     // at least office.mdb
            bool version2full = false; // and further lohn*.mdb
            bool version3full = false; // office.fdb
            bool version5full = false; // office.mdf
            // Union drops paths returned by more than one pattern; only names accepted below are
            // kept.
            foreach (string file in Directory.GetFiles(dbdir, "*.mdb").Union(Directory.GetFiles(dbdir, "*.fdb")).Union(Directory.GetFiles(dbdir, "*.mdf")).Union(Directory.GetFiles(dbdir, "*.ldf")).Union(Directory.GetFiles(dbdir, "*.update")).Union(Directory.GetFiles(dbdir, "office-convert-*.log")).ToList())
            {
                string fileName = Path.GetFileName(file).ToLowerInvariant();
                // Matching uses the lowercased file name. Any name starting with "lohn" passes
                // whatever its scanned extension, so "lohn2020.mdb" and "lohn.fdb" both count.
                if (fileName == "office.mdb" ||
                    fileName == "_lohn.mdb" ||
                    fileName == "office.fdb" ||
                    fileName == "office.mdf" ||
                    fileName == "office_log.ldf" ||
                    fileName == "tua.mdb" ||
                    (fileName.StartsWith("office-convert-") && fileName.EndsWith(".log")) ||
                    (fileName.EndsWith(".update")) ||
                    (fileName.StartsWith("lohn") && fileName != "lohn000000.mdb")) // treat temporary lohn000000.mdb, which is left from possible write-error, as absent
                {
                    _files.Add(file);
                    if (fileName == "office.mdb")
                        version2 = true;
                    // Any accepted lohn file, lohn.mdb included, sets this flag.
                    if (fileName.StartsWith("lohn"))
                        version2full = true;
                    if (fileName == "office.fdb")
                        version3full = true;
                    if (fileName == "office.mdf")
                        version5full = true;
                }
            }

            // For version 2, only this additional files were added, for version 3 they don't exist there.
            // Add them independent from their existance, since we have to delete(!) them during update to version
            // 3 or higher when their source files exist...
            if (subdirs && DataDirVersion < 3)
            {
                // dbdir is concatenated without a separator, so it must already end with one.
                // DataDirVersion covers every file in the list, including earlier additions.
                AddFiles(dbdir + @"Elster\psa", true);
                AddFiles(dbdir + @"Elster\Eve", true);
            }

            // Example: office.mdb with lohn2020.mdb returns true; office.mdb alone returns false.
            return version5full || version3full || (version2 && version2full);
        }

        /// <summary>
        /// Add all DB files in the system data dir rather than in ApplicationDataDir  !!!
        /// </summary>
        /// <returns>True if loading FDB is needed (all version 3 DBs available)</returns>
        public bool AddDynDbs(bool subdirs)
        {
            string dbdir = DConfiguration.SysDbDir;
            return AddDynDbs(dbdir, subdirs);
        }

        /// <summary>
        /// Exact lowercased name comparison: "OFFICE.FDB" matches, "office.fdb.bak" does not.
        /// office.fbk is not collected by AddDynDbs, only through AddFiles.
        /// </summary>
        private static bool HasOfficeFdb(IEnumerable<string> dataFiles) => dataFiles.Any(x => Path.GetFileName(x).ToLowerInvariant() == "office.fdb");
        private static bool HasOfficeFbk(IEnumerable<string> dataFiles) => dataFiles.Any(x => Path.GetFileName(x).ToLowerInvariant() == "office.fbk");

        private static bool HasOfficeMdf(IEnumerable<string> dataFiles) => dataFiles.Any(x => Path.GetFileName(x).ToLowerInvariant() == "office.mdf");

        private static bool HasOfficeFdbUpdateGuard(IEnumerable<string> dataFiles) => dataFiles.Any(x => Path.GetFileName(x).ToLowerInvariant() == "office.fdb.update");

        /// <summary>
        /// Recomputed from the whole list on each read.
        /// </summary>
        public int DataDirVersion => GetDataDirectoryVersion(_files);

        /// <summary>
        /// Detects lohn*.mdb files other than lohn.mdb.
        /// </summary>
        private static bool HasMultipleLohnMdbFiles(IReadOnlyCollection<string> dataFiles)
        {
            // One matching file suffices: {lohn.mdb} gives false, {lohn2020.mdb} gives true.
            int count = 0;

            foreach (string file in dataFiles)
            {
                string fileName = Path.GetFileName(file).ToLowerInvariant();

                if (fileName.StartsWith("lohn") &&
                    fileName.EndsWith(".mdb") &&
                    fileName != "lohn.mdb")
                {
                    count++;
                }
            }

            return count > 0;
        }

        /// <summary>
        /// Detects an aborted conversion from MDB to FDB: the FDB update guard file
        /// exists together with an MDB file.
        /// </summary>
        private static bool IsMdbToFdbConversionAborted(IReadOnlyCollection<string> dataFiles)
        {
            // Without the guard file an MDB beside an FDB is not treated as an aborted conversion.
            if (!HasOfficeFdbUpdateGuard(dataFiles))
                return false;

            // Tests the full path case-insensitively, so any .mdb in the list counts.
            if (dataFiles.Any(x => x.EndsWith(".mdb", System.StringComparison.OrdinalIgnoreCase)))
                return true;

            return false;
        }

        public static int GetDataDirectoryVersion(IReadOnlyCollection<string> dataFiles)
        {
            // Checks run in priority order and the first match wins. Example: {office.mdf,
            // office.fdb.update, office.fdb, office.mdb} skips 5 because of the guard, skips 3
            // because the conversion looks aborted, and yields 1 unless a lohn*.mdb or office.fbk
            // is present.
            if (dataFiles.Count == 0)
                return 0;

            if (HasOfficeMdf(dataFiles) && !HasOfficeFdbUpdateGuard(dataFiles))
                return 5;

            if (HasOfficeFdb(dataFiles) && !IsMdbToFdbConversionAborted(dataFiles))
                return 3;

            if (HasMultipleLohnMdbFiles(dataFiles))
                return 2;

            if (HasOfficeFbk(dataFiles))
                return 4;

            return 1;
        }

        /// <summary>
        /// True for versions 0, 1 and 2, so an empty list also counts.
        /// </summary>
        public bool HasPerfidiaOrOluempFiles => DataDirVersion < 3;

        public static bool GetHasPerfidiaOrOluempFiles(int dataDirVersion) => dataDirVersion < 3;

        public void RemoveFiles(string dir) => RemoveFiles(dir, "*");

        public void RemoveFiles(string dir, bool subdirs) => RemoveFiles(dir, "*", subdirs);

        public void RemoveFiles(string dir, string searchpattern)
        {
            if (Directory.Exists(dir))
            {
                // List.Remove drops only the first equal entry, so a path added twice loses one
                // copy per call; files already deleted from disk stay listed.
                string[] files = Directory.GetFiles(dir, searchpattern, SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                    _files.Remove(file);
            }
        }

        public void RemoveFiles(string dir, string searchpattern, bool subdirs)
        {
            if (Directory.Exists(dir))
            {
                string[] files = Directory.GetFiles(dir, searchpattern, subdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                    _files.Remove(file);
            }
        }

        public int Count => _files.Count;

        public long Filesize
        {
            get
            {
                // Missing or unreadable files add nothing; duplicate paths are counted twice.
                long size = 0;
                foreach (string file in _files)
                    if (File.Exists(file))
                        try
                        {
                            size += (new FileInfo(file)).Length;
                        }
                        catch { }
                return size;
            }
        }

        /// <summary>
        /// A copy, so callers cannot change the stored list.
        /// </summary>
        public string[] GetFiles() => _files.ToArray();
    }
}
