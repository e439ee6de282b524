using System;
using System.Collections.Generic;
using System.Linq;
using Deuev.Pocos;
using Quanedex.Entities;

namespace Eve.MeldeDaten.EuBp
{
    /// <summary>The kind of a euBP file, given by the procedure of its lead record (VOSZ.VF).</summary>
    public enum EuBpPayloadType
    {
        /// <summary>A file sent for the audit (VF EUBP).</summary>
        Sendung,

        /// <summary>The processing protocol of a sent file, with its errors (VF EUBPV).</summary>
        Verarbeitungsprotokoll,

        /// <summary>A status report of the audit, with corrections (VF EUBPS).</summary>
        Statusmeldung,
    }

    /// <summary>A correction of one person reported by the audit.</summary>
    public class EuBpMeldungskorrekturInfo
    {
        internal EuBpMeldungskorrekturInfo(DSKR korrektur, IReadOnlyList<DSUM> ursprungsmeldungen, IReadOnlyList<DSGM> rueckmeldungen)
        {
            Korrektur = new KorrekturInfo(korrektur, rueckmeldungen);
            Ursprungsmeldung = new UrsprungsmeldungInfo(ursprungsmeldungen);
        }

        public KorrekturInfo Korrektur { get; }

        public UrsprungsmeldungInfo Ursprungsmeldung { get; }

        public class KorrekturInfo
        {
            internal KorrekturInfo(DSKR record, IReadOnlyList<DSGM> rueckmeldungen)
            {
                ArbeitgeberBetriebsnummer = record.BBNRAG;
                Personalnummer = record.PERSNR;
                Versicherungsnummer = record.VSNR;
                Erstellungsdatum = record.Erstellungsdatum;
                Rueckmeldungen = rueckmeldungen;
            }

            public string ArbeitgeberBetriebsnummer { get; }
            public string Personalnummer { get; }
            public string Versicherungsnummer { get; }
            public DateTime? Erstellungsdatum { get; }
            public IReadOnlyList<IDsgmRueckInfo> Rueckmeldungen { get; }
        }

        public class UrsprungsmeldungInfo
        {
            internal UrsprungsmeldungInfo(IReadOnlyList<IDsumUrsprInfo> ursprungsmeldungen)
            {
                Ursprungsmeldungen = ursprungsmeldungen;
            }

            public IReadOnlyList<IDsumUrsprInfo> Ursprungsmeldungen { get; }
        }
    }

    /// <summary>
    /// A euBP file (electronically supported audit): DEÜV records led by a VOSZ whose procedure
    /// names the kind of file, see <see cref="EuBpPayloadType"/>.
    /// </summary>
    public class EuBpPayloadInfo : EveFileInfo
    {
        private const string SuccessCode = "NCSZH10";

        internal EuBpPayloadInfo(Message message, MessageFileName dateiname, byte[] data, EveMeldeDatenVerfahrensKuerzel verfahren)
            : base(FilePayloadType.DskoBased, dateiname, data, verfahren)
        {
            Message = message;
            var vosz = message.Vorlaufsaetze.FirstOrDefault() ?? throw new FormatException("Die euBP-Datei hat keinen Vorlaufsatz.");
            EuBpType = GetPayloadType(vosz.VF) ?? throw new FormatException("Unbekanntes euBP-Verfahren " + vosz.VF);
        }

        public Message Message { get; }

        public EuBpPayloadType EuBpType { get; }

        public override DateTime Erstellungsdatum => Message.Vorlaufsaetze[0].Erstellungsdatum;

        public override string EmpfaengerBetriebsnummer => Message.Vorlaufsaetze[0].BetriebsnummerEmpfaenger;

        public override string AbsenderBetriebsnummer => Message.Vorlaufsaetze[0].BetriebsnummerAbsender;

        public override string AbsenderName => Message.Vorlaufsaetze[0].NameAbsender;

        public override int Dateinummer =>
            int.TryParse(Message.Vorlaufsaetze[0].Dateinummer, out var number) ? number : base.Dateinummer;

        /// <summary>The company the audit is for (the "Verursacher").</summary>
        public string VerursacherBetriebsnummer => Message.DSBD.FirstOrDefault()?.BBNRVU;

        /// <summary>The sender's reference of the audited file.</summary>
        public string AktenzeichenAbsender => Message.DSBD.FirstOrDefault()?.AZVU;

        public DSST Statusmeldung => Message.DSST.FirstOrDefault();

        /// <summary>The error blocks of all records; a block with the code NCSZH10 confirms and is no error.</summary>
        public IReadOnlyList<DBFE> Fehler =>
            Message.Datensaetze.SelectMany(x => x.DBFE)
                .Where(x => !(x.FE == SuccessCode || x.FE.StartsWith(SuccessCode + " ", StringComparison.Ordinal)))
                .ToList();

        public bool ContainsAnyErrors => Fehler.Count > 0;

        /// <summary>The corrections: each DSKR with the DSUM and DSGM records that follow it.</summary>
        public IReadOnlyList<EuBpMeldungskorrekturInfo> Korrekturen
        {
            get
            {
                var result = new List<EuBpMeldungskorrekturInfo>();
                DSKR current = null;
                var ursprung = new List<DSUM>();
                var rueck = new List<DSGM>();
                foreach (var record in Message.Datensaetze)
                {
                    switch (record)
                    {
                        case DSKR korrektur:
                            if (current != null)
                                result.Add(new EuBpMeldungskorrekturInfo(current, ursprung, rueck));
                            current = korrektur;
                            ursprung = new List<DSUM>();
                            rueck = new List<DSGM>();
                            break;
                        case DSUM dsum when current != null:
                            ursprung.Add(dsum);
                            break;
                        case DSGM dsgm when current != null:
                            rueck.Add(dsgm);
                            break;
                    }
                }

                if (current != null)
                    result.Add(new EuBpMeldungskorrekturInfo(current, ursprung, rueck));
                return result;
            }
        }

        internal static EuBpPayloadType? GetPayloadType(string verfahren)
        {
            switch (verfahren?.Trim())
            {
                case "EUBP":
                    return EuBpPayloadType.Sendung;
                case "EUBPV":
                    return EuBpPayloadType.Verarbeitungsprotokoll;
                case "EUBPS":
                    return EuBpPayloadType.Statusmeldung;
                default:
                    return null;
            }
        }
    }
}
