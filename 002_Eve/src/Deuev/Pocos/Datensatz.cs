using System;
using System.Collections.Generic;
using System.Globalization;
using Eve.MeldeDaten.Abtractions;

namespace Deuev.Pocos
{
    /// <summary>
    /// The fields every DEÜV record starts with. The fixed-length layout of each record is given by
    /// the mapping <see cref="Deuev.Mappings.Meldungen"/>.
    /// </summary>
    public abstract class Datensatz : IDatensatz
    {
        public string KE { get; set; }
        public string VF { get; set; }
        public string BBNRAB { get; set; }
        public string BBNREP { get; set; }
        public string VERNR { get; set; }
        public string ED { get; set; }
        public int FEKZ { get; set; }
        public int FEAN { get; set; }
        public List<DBFE> DBFE { get; set; } = new List<DBFE>();
    }

    /// <summary>Lead record of a message file.</summary>
    public class VOSZ : Datensatz, IVoszInfo, IDskoInfo
    {
        public string DTNR { get; set; }
        public string NAAB { get; set; }

        public string BetriebsnummerAbsender => BBNRAB;
        public string BetriebsnummerEmpfaenger => BBNREP;
        public string NameAbsender => NAAB;
        public string Dateinummer => DTNR;

        /// <summary>The creation time ED (yyyyMMddHHmmss followed by fractions of a second).</summary>
        public DateTime Erstellungsdatum =>
            ED != null && ED.Length >= 14 && DateTime.TryParseExact(ED.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : DateTime.MinValue;
    }

    /// <summary>Closing record of a message file with the number of records.</summary>
    public class NCSZ : Datensatz
    {
        public string DTNR { get; set; }
        public int ZLDS { get; set; }
    }

    /// <summary>Name block.</summary>
    public class DBNA
    {
        public string KE { get; set; } = "DBNA";
        public string FMNA { get; set; }
        public string VONA { get; set; }
    }

    /// <summary>Error block: the error number followed by its text.</summary>
    public class DBFE
    {
        public string KE { get; set; } = "DBFE";
        public string FE { get; set; }

        /// <summary>An error block reports an error when it carries an error text.</summary>
        public bool IsError() => !string.IsNullOrWhiteSpace(FE);
    }

    /// <summary>Block with the insurance number of the person that a message replaces.</summary>
    public class DBVR
    {
        public string KE { get; set; } = "DBVR";
        public string VSNRZH { get; set; }
    }

    /// <summary>Block with the insurance number the receiver reports back.</summary>
    public class DBBM
    {
        public string KE { get; set; } = "DBBM";
        public string AVSNR { get; set; }
    }
}
