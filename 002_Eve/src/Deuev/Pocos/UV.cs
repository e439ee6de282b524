/*
 * Holds the accident insurance's master data reply in two layouts, DSSD01 and DSSD02, each a
 * Datensatz with its hazard tariff entries as a nested list. Version 02 adds
 * UNTERNEHMENSNUMMERUNRS, ENDZUST and the UNRSVON/UNRSBIS range, and makes MNRGVON/MNRGBIS
 * nullable, where version 01 requires both.
 */
using System.Collections.Generic;
using NodaTime;

namespace Deuev.Pocos.UV
{
    /// <summary>Master data reply of the accident insurance (DSSD, version 01).</summary>
    public class DSSD01 : Datensatz
    {
        public string VOID { get; set; }
        public int JAHR { get; set; }
        public string MNR { get; set; }
        public int? LFDNR { get; set; }
        public string BEITRAG { get; set; }
        /// <summary>
        /// Non-nullable, unlike in DSSD02; when never assigned it holds default(LocalDate).
        /// </summary>
        public LocalDate MNRGVON { get; set; }
        public LocalDate MNRGBIS { get; set; }
        /// <summary>
        /// Starts as an empty list, so code can enumerate it without a null check unless someone
        /// assigns null.
        /// </summary>
        public List<Gefahrentarifstelle> GTST { get; set; } = new List<Gefahrentarifstelle>();

        /// <summary>Hazard tariff entry (block DBGT).</summary>
        public class Gefahrentarifstelle
        {
            /// <summary>
            /// Preset to the block name DBGT, so new entries carry it without being set.
            /// </summary>
            public string KE { get; set; } = "DBGT";
            public string GTST { get; set; }
            public string GTSTNAME { get; set; }
            public string BBNRGT { get; set; }
            public LocalDate GTSTVON { get; set; }
            /// <summary>
            /// Nullable, unlike GTSTVON, so an entry may have a start without an end.
            /// </summary>
            public LocalDate? GTSTBIS { get; set; }
        }
    }

    /// <summary>Master data reply of the accident insurance (DSSD, version 02).</summary>
    public class DSSD02 : Datensatz
    {
        public string VOID { get; set; }
        public int JAHR { get; set; }
        public string MNR { get; set; }
        public int? LFDNR { get; set; }
        public string BEITRAG { get; set; }
        public string UNTERNEHMENSNUMMERUNRS { get; set; }
        public bool ENDZUST { get; set; }
        public LocalDate? UNRSVON { get; set; }
        public LocalDate? UNRSBIS { get; set; }
        public LocalDate? MNRGVON { get; set; }
        public LocalDate? MNRGBIS { get; set; }
        public List<Gefahrentarifstelle> GTST { get; set; } = new List<Gefahrentarifstelle>();

        /// <summary>Hazard tariff entry (block DBGT).</summary>
        public class Gefahrentarifstelle
        {
            public string KE { get; set; } = "DBGT";
            public string GTST { get; set; }
            public string GTSTNAME { get; set; }
            public string BBNRGT { get; set; }
            public LocalDate GTSTVON { get; set; }
            public LocalDate? GTSTBIS { get; set; }
        }
    }
}
