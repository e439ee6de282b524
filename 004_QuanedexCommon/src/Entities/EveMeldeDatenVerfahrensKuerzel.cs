/*
 * Procedure codes of message files with explicit numbers, plus four extension methods that group
 * them by payload. NHibernate stores these numbers for EveMeldeDaten.VerfahrensKuerzel and
 * EveImport.Method, so an existing member must keep its number. Codes 1 to 105 and the front-end
 * codes from 201 up occupy separate ranges. IsRvBea and IsEau test fixed sets, IsXml joins those
 * two with eight more codes, and IsDsko tests a set that shares no code with IsXml. Many codes,
 * such as Unbekannt, belong to no group and make all four return false.
 */
namespace Quanedex.Entities
{
    /// <summary>
    /// The procedure of a message file. The member names are sent to the servers as procedure
    /// names, so their spelling matters. The front end's names (EV...K) are members of the same
    /// enum.
    /// </summary>
    public enum EveMeldeDatenVerfahrensKuerzel
    {
        /// <summary>
        /// Unbekannt is 0, so it is the value of a new EveMeldeDaten.VerfahrensKuerzel or
        /// EveImport.Method, and it belongs to none of the four groups.
        /// </summary>
        Unbekannt = 0,
        A1S = 1,
        AAG = 2,
        AM = 3,
        ARV = 4,
        Arbeitgeberkonto = 5,
        BEA_A1_Obj1 = 6,
        BEA_DaBPV = 7,
        BEA_rvBEA = 8,
        BEEVERZRV = 9,
        Beitragserhebung = 10,
        Beitragsnachweis = 11,
        CaUzmSchnittst = 12,
        DAEV = 13,
        DBNA = 14,
        DEAP = 15,
        DEAW = 16,
        DEUEV = 17,
        DEUEVList = 18,
        DME = 19,
        DSAG = 20,
        DSEK = 21,
        DasteuerDatensatz = 22,
        EAL = 23,
        EAR = 24,
        EAU = 25,
        EEL = 26,
        EELStornoEintrag = 27,
        /// <summary>
        /// A separate member from EAU (25) even though the names differ only in case; IsEau accepts
        /// both of them.
        /// </summary>
        Eau = 28,
        EevGenericDatapoolFile = 29,
        EevGenericDispatchDocument = 30,
        EevGenericDocumentPlus = 31,
        EevGenericRequestFile = 32,
        ElsterGenericDispatchDocument = 33,
        ElsterLohn = 34,
        ElsterSv = 35,
        ElsterSvPr = 36,
        ErstattungsantragU1 = 37,
        EuBP = 38,
        ExtraVersandSv = 39,
        FaDEuBP = 40,
        GKVD = 41,
        GKVD11 = 42,
        GKVR = 43,
        GbaKommunikation = 44,
        GkvDeuev = 45,
        GkvKvdkvql = 46,
        GkvKvdvDatenlieferungNeu = 47,
        GkvKvdvDatenlieferungNeuOhneDtaKGAnlage = 48,
        GkvKvdvGesamterMonatNeu = 49,
        GkvMediDaten = 50,
        GkvSonMandant = 51,
        GkvUvsVanilla = 52,
        GkvUvuVanilla = 53,
        HinweiseE617 = 54,
        KRANK = 55,
        KontrollmeldungUvs = 56,
        LStA = 57,
        LStBElsterProtokoll = 58,
        Lohnnachweis = 59,
        Lohnsteueranmeldung = 60,
        Lohnsteuerbescheinigung = 61,
        LvConduitRue = 62,
        MAST = 63,
        Meldevergleich = 64,
        NONE = 65,
        NoID = 66,
        Ohne = 67,
        PAST = 68,
        PvPvsKommKraken = 69,
        RVD = 70,
        RVR = 71,
        RVStammVZAServer = 72,
        RVStammVZAServerGDA = 73,
        RVTA = 74,
        SEBeschaeftigungsverbot = 75,
        SOL = 76,
        SOZDAT = 77,
        SVAusweisdaten = 78,
        SVNDDaten = 79,
        SV_MELDUNG = 80,
        SeAbLebenExtended = 81,
        SeAkaBestaetigung = 82,
        SeEgkReHerausnahme = 83,
        SeKvdav = 84,
        SeKvdnv = 85,
        SeKvdrm = 86,
        SeSeTabstatus = 87,
        SeVerfExFrist = 88,
        SeVfgDurchExMitt = 89,
        SerlEheSchEheSitu = 90,
        SerlEhegattenDaten = 91,
        SerlSonstVerfahren = 92,
        Stammdatenanfrage = 93,
        Stammdatenrueckmeldung_Anfrage = 94,
        SvForderungen = 95,
        SvForderungenMediDaten = 96,
        TARV = 97,
        UEBRGGRV = 98,
        UMSST = 99,
        UNBEZAHLT = 100,
        UV = 101,
        VSANRS = 102,
        Verfahrensnummer_Anfrage = 103,
        eEntgeltnachweis = 104,
        zNachweis = 105,
        /// <summary>
        /// The front-end codes start at 201, leaving 106 to 200 free, so the first range can grow
        /// without clashing with them.
        /// </summary>
        DABPVK = 201,
        EVARBKTOK = 202,
        EVBEITBEK = 203,
        EVBNERHEBK = 204,
        EVBNNACHWK = 205,
        EVDEUEV = 206,
        EVEELELK = 207,
        EVEELSOK_ = 208,
        EVLNELENAK = 209,
        EVLNINDVK = 210,
        EVLNLSTALSVK = 211,
        EVLNLSTBESCHEIK = 212,
        EVRVBEAK = 213,
        EVSVAUAUFFORDK = 214,
        EVSVAUKRANKMELDUNGK = 215,
        EVSVAURUECKMELDUNGK = 216,
        EVSVAUSLUNANTRAGK = 217,
        EVSVBETA_MELDUNGK = 218,
        EVUV_LOHNNACHWK = 219,
        ZUTRITTSERLAUBNISK = 220,
    }

    /// <summary>
    /// The payload kind of a procedure: DEÜV records (DSKO) or an XML document (rvBEA, eAU, euBP, ELSTER).
    /// </summary>
    public static class EveMeldeDatenVerfahrensKuerzelExtensions
    {
        /// <summary>
        /// True for eleven codes, taken from both ranges: seven from the first range and EVRVBEAK,
        /// EVSVAUSLUNANTRAGK, DABPVK and ZUTRITTSERLAUBNISK from the front end's range. Every other
        /// code gives false.
        /// </summary>
        public static bool IsRvBea(this EveMeldeDatenVerfahrensKuerzel kuerzel)
        {
            switch (kuerzel)
            {
                case EveMeldeDatenVerfahrensKuerzel.A1S:
                case EveMeldeDatenVerfahrensKuerzel.ARV:
                case EveMeldeDatenVerfahrensKuerzel.BEA_A1_Obj1:
                case EveMeldeDatenVerfahrensKuerzel.BEA_DaBPV:
                case EveMeldeDatenVerfahrensKuerzel.BEA_rvBEA:
                case EveMeldeDatenVerfahrensKuerzel.UEBRGGRV:
                case EveMeldeDatenVerfahrensKuerzel.BEEVERZRV:
                case EveMeldeDatenVerfahrensKuerzel.EVRVBEAK:
                case EveMeldeDatenVerfahrensKuerzel.EVSVAUSLUNANTRAGK:
                case EveMeldeDatenVerfahrensKuerzel.DABPVK:
                case EveMeldeDatenVerfahrensKuerzel.ZUTRITTSERLAUBNISK:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for six codes: EAU, Eau and EAR, plus the three EVSVAU front-end codes other than
        /// EVSVAUSLUNANTRAGK, which IsRvBea claims.
        /// </summary>
        public static bool IsEau(this EveMeldeDatenVerfahrensKuerzel kuerzel)
        {
            switch (kuerzel)
            {
                case EveMeldeDatenVerfahrensKuerzel.EAU:
                case EveMeldeDatenVerfahrensKuerzel.Eau:
                case EveMeldeDatenVerfahrensKuerzel.EAR:
                case EveMeldeDatenVerfahrensKuerzel.EVSVAUAUFFORDK:
                case EveMeldeDatenVerfahrensKuerzel.EVSVAUKRANKMELDUNGK:
                case EveMeldeDatenVerfahrensKuerzel.EVSVAURUECKMELDUNGK:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsXml(this EveMeldeDatenVerfahrensKuerzel kuerzel)
        {
            // Both groups are checked first, so a code added to IsRvBea or IsEau counts as XML
            // without changing this switch. Traced for EVSVAUKRANKMELDUNGK: IsRvBea is false,
            // IsEau is true, and the method returns true before reaching the switch. The switch
            // adds eight codes, giving 25 in total.
            if (kuerzel.IsRvBea() || kuerzel.IsEau())
                return true;

            switch (kuerzel)
            {
                case EveMeldeDatenVerfahrensKuerzel.EAL:
                case EveMeldeDatenVerfahrensKuerzel.EuBP:
                case EveMeldeDatenVerfahrensKuerzel.FaDEuBP:
                case EveMeldeDatenVerfahrensKuerzel.EVSVBETA_MELDUNGK:
                case EveMeldeDatenVerfahrensKuerzel.LStA:
                case EveMeldeDatenVerfahrensKuerzel.ElsterLohn:
                case EveMeldeDatenVerfahrensKuerzel.ElsterSv:
                case EveMeldeDatenVerfahrensKuerzel.ElsterSvPr:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for 34 codes, none of which IsXml accepts, so the two payload kinds never overlap.
        /// Codes outside both, such as EVLNELENAK or Lohnsteuerbescheinigung, return false from
        /// each.
        /// </summary>
        public static bool IsDsko(this EveMeldeDatenVerfahrensKuerzel kuerzel)
        {
            switch (kuerzel)
            {
                case EveMeldeDatenVerfahrensKuerzel.DEUEV:
                case EveMeldeDatenVerfahrensKuerzel.DME:
                case EveMeldeDatenVerfahrensKuerzel.GKVD:
                case EveMeldeDatenVerfahrensKuerzel.GKVD11:
                case EveMeldeDatenVerfahrensKuerzel.GKVR:
                case EveMeldeDatenVerfahrensKuerzel.RVD:
                case EveMeldeDatenVerfahrensKuerzel.RVR:
                case EveMeldeDatenVerfahrensKuerzel.AAG:
                case EveMeldeDatenVerfahrensKuerzel.EEL:
                case EveMeldeDatenVerfahrensKuerzel.AM:
                case EveMeldeDatenVerfahrensKuerzel.UV:
                case EveMeldeDatenVerfahrensKuerzel.UNBEZAHLT:
                case EveMeldeDatenVerfahrensKuerzel.KRANK:
                case EveMeldeDatenVerfahrensKuerzel.SOZDAT:
                case EveMeldeDatenVerfahrensKuerzel.UMSST:
                case EveMeldeDatenVerfahrensKuerzel.ExtraVersandSv:
                case EveMeldeDatenVerfahrensKuerzel.DAEV:
                case EveMeldeDatenVerfahrensKuerzel.Meldevergleich:
                case EveMeldeDatenVerfahrensKuerzel.ErstattungsantragU1:
                case EveMeldeDatenVerfahrensKuerzel.Beitragserhebung:
                case EveMeldeDatenVerfahrensKuerzel.Beitragsnachweis:
                case EveMeldeDatenVerfahrensKuerzel.Arbeitgeberkonto:
                case EveMeldeDatenVerfahrensKuerzel.Verfahrensnummer_Anfrage:
                case EveMeldeDatenVerfahrensKuerzel.DSAG:
                case EveMeldeDatenVerfahrensKuerzel.DSEK:
                case EveMeldeDatenVerfahrensKuerzel.VSANRS:
                case EveMeldeDatenVerfahrensKuerzel.EVDEUEV:
                case EveMeldeDatenVerfahrensKuerzel.EVBEITBEK:
                case EveMeldeDatenVerfahrensKuerzel.EVBNERHEBK:
                case EveMeldeDatenVerfahrensKuerzel.EVBNNACHWK:
                case EveMeldeDatenVerfahrensKuerzel.EVARBKTOK:
                case EveMeldeDatenVerfahrensKuerzel.EVEELELK:
                case EveMeldeDatenVerfahrensKuerzel.EVEELSOK_:
                case EveMeldeDatenVerfahrensKuerzel.EVLNINDVK:
                    return true;
                default:
                    return false;
            }
        }
    }
}
