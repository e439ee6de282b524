/*
 * Appends timestamped lines to a Latin-1 file; if opening fails, writes and Close do nothing
 * because each exception is swallowed.
 */
using System;
using System.IO;

namespace Quanedex.Common
{
    public class DLogFile
    {
        private StreamWriter logfile;

        public DLogFile(string file)
        {
            try
            {
                logfile = new StreamWriter(file, true, DFile.EncodingISO);
            }
            catch { }
        }

        public void WriteLine(string text)
        {
            try
            {
                // Prefix is day.month.two-digit-year, 24-hour time, then " : ".
                logfile.WriteLine(string.Format("{0:dd.MM.yy, HH:mm:ss} : ", DateTime.Now) + text);
            }
            catch { }
        }

        public void Close()
        {
            try
            {
                logfile.Close();
            }
            catch { }
        }
    }
}
