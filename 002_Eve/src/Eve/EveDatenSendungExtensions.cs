/*
 * Maps a transmission's procedure code to a fixed German description of what is being sent. Every
 * listed enum value has its own text, and any other value gets a generic text built from the enum
 * name.
 */
using Quanedex.Entities;

namespace Eve
{
    static class EveDatenSendungExtensions
    {
        #region static public

        #region Methods

        /// <summary>
        /// Reads MeldeDaten.VerfahrensKuerzel directly, so a transmission without MeldeDaten throws
        /// a NullReferenceException before any case is chosen.
        /// </summary>
        public static string GetFixedSendMessageType(this EveDatenSendung datenSendung)
        {
            switch (datenSendung.MeldeDaten.VerfahrensKuerzel)
            {
                case EveMeldeDatenVerfahrensKuerzel.DEUEV:
                    return "Versand einer DEÜV-Meldung";
                case EveMeldeDatenVerfahrensKuerzel.Arbeitgeberkonto:
                    return "Versand einer Arbeitgeberkonto-Meldung";
                case EveMeldeDatenVerfahrensKuerzel.Beitragsnachweis:
                    return "Versand eines Beitragsnachweis";
                // DAEV and Meldevergleich deliberately fall through to the same description.
                case EveMeldeDatenVerfahrensKuerzel.DAEV:
                case EveMeldeDatenVerfahrensKuerzel.Meldevergleich:
                    return "Versand einer Entgeltersatzleistung-Meldung";
                case EveMeldeDatenVerfahrensKuerzel.ErstattungsantragU1:
                    return "Versand eines Erstattungsantrag nach AAG";
                case EveMeldeDatenVerfahrensKuerzel.Beitragserhebung:
                    return "Versand einer Beitragserhebung";
                case EveMeldeDatenVerfahrensKuerzel.eEntgeltnachweis:
                    return "Versand eines elektronischen Entgeltnachweises";
                case EveMeldeDatenVerfahrensKuerzel.Verfahrensnummer_Anfrage:
                    return "Versand einer Verfahrensnummer-Abfrage";
                case EveMeldeDatenVerfahrensKuerzel.Lohnsteueranmeldung:
                    return "Versand einer Lohnsteueranmeldung";
                case EveMeldeDatenVerfahrensKuerzel.Lohnsteuerbescheinigung:
                    return "Versand einer Lohnsteuerbescheinigung";
                case EveMeldeDatenVerfahrensKuerzel.Lohnnachweis:
                    return "Versand eines Lohnnachweises";
                case EveMeldeDatenVerfahrensKuerzel.Stammdatenanfrage:
                    return "Versand einer Stammdaten-Anfrage";
                // Unlike the other cases, this one is phrased as a query ("Abfrage") and not as a
                // sending ("Versand").
                case EveMeldeDatenVerfahrensKuerzel.Stammdatenrueckmeldung_Anfrage:
                    return "Abfrage einer Stammdaten-Rückmeldung";

                // The enum value's name is interpolated as is, so a value named X yields "Versand
                // der Daten des X-Verfahrens".
                default:
                    return $"Versand der Daten des {datenSendung.MeldeDaten.VerfahrensKuerzel}-Verfahrens";
            }
        }

        #endregion

        #endregion
    }
}
