using System;
using System.Globalization;

namespace Deuev.Pocos
{
    /// <summary>The first record of a correction: the original message it refers to.</summary>
    public interface IDsumUrsprInfo
    {
        string DatensatzId { get; }
    }

    /// <summary>A correction of contributions for one insurer and period.</summary>
    public interface IDsgmRueckInfo
    {
        string BeitragsgrAV { get; }
        string BeitragsgrKV { get; }
        string BeitragsgrPV { get; }
        string BeitragsgrRV { get; }
        string BetriebsnummerKrankenkasse { get; }
        decimal? EntgeltdifferenzGsv { get; }
        decimal? EntgeltdifferenzRentenberechnung { get; }
        DateTime? ZeitraumBeginn { get; }
        DateTime? ZeitraumEnde { get; }
    }

    /// <summary>euBP: the company data of a file sent for the audit, with the sender's reference.</summary>
    public class DSBD : Datensatz
    {
        public string BBNRVU { get; set; }
        public string AZVU { get; set; }
    }

    /// <summary>euBP: the status of an audit reported by the pension insurance.</summary>
    public class DSST : Datensatz
    {
        public string AktenzeichenAbsender { get; set; }
        public string Statuscode { get; set; }
        public string Statustext { get; set; }
    }

    /// <summary>euBP: the person a correction is for; the correction's records (DSUM, DSGM) follow it.</summary>
    public class DSKR : Datensatz
    {
        public string BBNRAG { get; set; }
        public string PERSNR { get; set; }
        public string VSNR { get; set; }

        public DateTime? Erstellungsdatum =>
            ED != null && ED.Length >= 8 && DateTime.TryParseExact(ED.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : (DateTime?)null;
    }

    /// <summary>euBP: the original message of a correction.</summary>
    public class DSUM : Datensatz, IDsumUrsprInfo
    {
        public string DatensatzId { get; set; }
    }

    /// <summary>euBP: the corrected contributions of a correction.</summary>
    public class DSGM : Datensatz, IDsgmRueckInfo
    {
        public string BeitragsgrKV { get; set; }
        public string BeitragsgrRV { get; set; }
        public string BeitragsgrAV { get; set; }
        public string BeitragsgrPV { get; set; }
        public string BetriebsnummerKrankenkasse { get; set; }
        public decimal? EntgeltdifferenzGsv { get; set; }
        public decimal? EntgeltdifferenzRentenberechnung { get; set; }
        public DateTime? ZeitraumBeginn { get; set; }
        public DateTime? ZeitraumEnde { get; set; }
    }
}
