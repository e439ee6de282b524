using System.Linq;
using Eve.Exception;
using Eve.MeldeDaten;
using Eve.Uebertragung.Vb;
using Eve.Uebertragung.ExtraSvMeldung;
using Quanedex.Entities;
using Eve.DB;
using NHibernate;
using NHibernate.Linq;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Versandsteuerung prüft ob der Versand beendet wurde, bzw. ob die Datei überhaupt versandt werden darf.
    /// </summary>
    internal static  class VersandSteuerung
    {

        /// <summary>
        /// Die Nachricht für den Versandstatus
        /// </summary>
        private const string Meldung = "Eine erneuter Versand an den GKV-Kommunikations-Server führt" +
                                                   " im Regelfall zur Abweisung der Datei.";

        /// <summary>
        /// Überprüft, ob <see cref="EveDatenSendung"/> erneut bereitgestellt werden kann.
        /// </summary>
        /// <param name="session">Aktuelle Session.</param>
        /// <param name="idDatenSendung">Gesuchte Datensendung.</param>
        /// <returns>Ergebnis true: Datenbereitstellung wird nicht abgewiesen, Ergebnis false: Datenbereitstellung abgewiesen.</returns>
        public static InfoErneuteBereitstellung UeberpruefeErneuteBereitstellung(this ISession session, int idDatenSendung)
        {
            InfoErneuteBereitstellung info;
            // The read-only DbAction scope surrounds the lookup of the transmission by id.
            using (new DbAction(false))
            {
                info = UeberpruefeErneuteBereitstellung(DbOperation.GetDatenSendungById(session, idDatenSendung));
            }

           return info;
        }


        /// <summary>
        /// Überprüft, ob <see cref="EveDatenSendung"/> erneut bereitgestellt werden kann.
        /// </summary>
        /// <param name="datenSendung">Zu überprüfende Sendung</param>
        /// <returns>Ergebnis true: Datenbereitstellung wird nicht abgewiesen, Ergebnis false: Datenbereitstellung abgewiesen.</returns>
        public static InfoErneuteBereitstellung UeberpruefeErneuteBereitstellung(EveDatenSendung datenSendung)
        {
            // Medical data may always be provided again, SvForderungenMediDaten and LvConduitRue
            // never, and Lohnsteuer certificates only while they are not in progress.
            switch (datenSendung.MeldeDaten.VerfahrensKuerzel)
            {
                case EveMeldeDatenVerfahrensKuerzel.GkvMediDaten:
                    return new InfoErneuteBereitstellung(true, string.Empty);
                case EveMeldeDatenVerfahrensKuerzel.DasteuerDatensatz:    // Lohnsteuerbescheinigung
                    return datenSendung.VersandStatus == EveVersandStatus.InArbeit
                        ? new InfoErneuteBereitstellung(false, "Lohnsteuer-Bescheinigungen dürfen nicht nochmals versandt werden.")
                        : new InfoErneuteBereitstellung(true, string.Empty);
                case EveMeldeDatenVerfahrensKuerzel.SvForderungenMediDaten:
                case EveMeldeDatenVerfahrensKuerzel.LvConduitRue:
                    return new InfoErneuteBereitstellung(false, Meldung);
                // Any failure while checking refuses the new provision and passes on the exception
                // message as the reason.
                default:
                       
                    // Wird die Datei über den GKV-KomServer übertragen, darf sie nicht nochmals eingestellt werden.
                    // Es werden dazu die Parameter der schon früher versandten Eve-Datensendung benutzt.
                    
                    using (var action = new DbAction(false))
                    {
                        try
                        {
                            // Only the stored bytes are read again from the database in a separate
                            // read-only action, independent of the loaded transmission.
                            var xml = action.Session.Query<EveMeldeDaten>()
                                .Where(x => x.EveMeldeDatenId == datenSendung.MeldeDaten.EveMeldeDatenId)
                                .Select(x => x.Daten).FirstOrDefault();
                            if (xml == null)
                                return new InfoErneuteBereitstellung(false, "Die Meldung wurde nicht gefunden (eventuell wurde sie gelöscht).");


                            var message = EveFileInfo.FromBytes(xml, datenSendung.MeldeDaten.DateiName);
                            var isExtraSvMeldung = ExtraSvKonfig.UebertragungMoeglich(message,
                                datenSendung.MeldeDaten.EmpfaengerBN, out _);
                            if (isExtraSvMeldung)
                            {
                                return new InfoErneuteBereitstellung(false, Meldung);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            return new InfoErneuteBereitstellung(false, ex.Message);
                        }

                        return new InfoErneuteBereitstellung(true, string.Empty);
                    }
            }
        }
    }
}
