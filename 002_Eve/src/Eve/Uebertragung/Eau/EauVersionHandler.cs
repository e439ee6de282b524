/*
 * Forms the base for version-specific processors of feedback files in the Eau procedure.
 * Subclasses implement Process and call the protected helpers to find pending shipments by file
 * sequence number, match employees and set each shipment's outcome. The session, Mandant and
 * PayloadInfo given at construction are shared by all helpers. Every Process helper appends the
 * shipments it finds to the caller's list and then updates every entry of that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Common;
using Quanedex.Entities;
using Deuev.Xml;
using NHibernate;
using NHibernate.Linq;

namespace Eve.Uebertragung.Eau
{
    public abstract class EauVersionHandler
    {
        /// <summary>
        /// Look-back window, measured from the payload's creation date, within which shipments can
        /// still be matched.
        /// </summary>
        private static readonly TimeSpan CheckPeriod = TimeSpan.FromDays(90);

        public abstract void Process(byte[] fileData, List<EveDatenSendung> versandmeldungen, List<string> errors);

        protected EauVersionHandler(ISession session, Mandant mandant, PayloadInfo info)
        {
            Session = session;
            Mandant = mandant;
            Info = info;
        }

        protected ISession Session { get; }

        protected Mandant Mandant { get; }
        
        protected PayloadInfo Info { get; }

        /// <summary>
        /// Matches shipments of this Mandant in the Eau procedure whose file number equals the
        /// given one and that are still in progress; test shipments in progress count only when
        /// test data is enabled. Example: a shipment created 89 days before Info.DatumErstellung
        /// matches, while one created 91 days before does not.
        /// </summary>
        protected IReadOnlyCollection<EveDatenSendung> FindeVersandmeldungen(string dateifolgenummer)
        {
            bool allowTest = DConfiguration.SysSendTestData;
            var checkVon = Info.DatumErstellung - CheckPeriod;

            return Session.Query<EveDatenSendung>()
                .Fetch(x => x.MeldeDaten)
                .Where(x => x.MeldeDaten.Mandant == Mandant
                            && (x.VersandStatus == EveVersandStatus.InBearbeitung ||
                                (allowTest && x.VersandStatus == EveVersandStatus.TEST_InBearbeitung))
                            && x.MeldeDaten.VerfahrensKuerzel == EveMeldeDatenVerfahrensKuerzel.Eau
                            && x.MeldeDaten.ErstellDatum >= checkVon
                            && x.MeldeDaten.DateiNummer == dateifolgenummer)
                .ToList();
        }
        
        /// <summary>
        /// Looks for persons whose firm or business site has the given Betriebsnummer and whose RVN
        /// matches. No match adds an error and returns null. With several matches, first and last
        /// name narrow the list only if exactly one person remains. Example: three matches, two of
        /// them with equal names, leave all three, so the first is used and an ambiguity note is
        /// added.
        /// </summary>
        protected Person FindeArbeitnehmer(string betriebsnummer, string vsnr, string vorname, string familienname, List<string> errors)
        {
            var personen = Session.Query<Person>()
                .Where(x => x.Firma.Mandant.Id == Mandant.Id
                            && (x.Firma.Betriebsnummer == betriebsnummer || x.Betriebsstaette.Betriebsnummer == betriebsnummer)
                            && x.RVN == vsnr)
                .ToList();

            if (personen.Count == 0)
            {
                errors.Add("Keine Zuordnung der eAU-Meldung zu Person mit VSNR " + vsnr + ", Firma BNr " + betriebsnummer);
                return null;
            }

            if (personen.Count > 1)
            {
                var pMatched = personen
                    .Where(x => x.Vorname == vorname && x.Nachname == familienname)
                    .ToList();

                if (pMatched.Count == 1)
                {
                    personen = pMatched;
                }
            }

            var person = personen[0];
            
            if (personen.Count > 1)
            {
                errors.Add($"Uneindeutige Zuordnung der eAU-Meldung zu Person mit VSNR {vsnr}, " +
                           $"Firma BNr {betriebsnummer}. Verwende Person mit ID {person.Id}");
            }

            return person;
        }

        /// <summary>
        /// A forwarding confirmation marks the matched shipments as processed.
        /// </summary>
        protected void ProcessWeiterleitungsbestaetigung(string dateifolgenummerOriginal, List<EveDatenSendung> versandmeldungen, List<string> errors)
        {
            versandmeldungen.AddRange(FindeVersandmeldungen(dateifolgenummerOriginal));

            foreach (var datenSendung in versandmeldungen)
            {
                UpdateVersandmeldung(datenSendung, true, "Die Meldung wurde an die zugehörige Stelle weitergeleitet.");
            }
        }
        
        protected void ProcessDateifehler(string dateifolgenummerOriginal, string fehlernummer, string fehlertext, List<EveDatenSendung> versandmeldungen, List<string> errors)
        {
            versandmeldungen.AddRange(FindeVersandmeldungen(dateifolgenummerOriginal));

            foreach (var datenSendung in versandmeldungen)
            {
                // A file error marks the shipment as failed; the protocol text carries the error.
                UpdateVersandmeldung(datenSendung, false, "Dateifehler " + fehlernummer + ": " + fehlertext);
            }
        }
        
        /// <summary>
        /// A record rejection marks the shipments as failed, with the rejection text as the
        /// protocol response.
        /// </summary>
        protected void ProcessDatensatzabweisung(string dateifolgenummerOriginal, string abweisungstext, List<EveDatenSendung> versandmeldungen, List<string> errors)
        {
            versandmeldungen.AddRange(FindeVersandmeldungen(dateifolgenummerOriginal));

            foreach (var datenSendung in versandmeldungen)
            {
                UpdateVersandmeldung(datenSendung, false, abweisungstext);
            }
        }
        
        protected void ProcessParserfehler(string dateifolgenummerOriginal, string fehlertext, List<EveDatenSendung> versandmeldungen, List<string> errors)
        {
            versandmeldungen.AddRange(FindeVersandmeldungen(dateifolgenummerOriginal));
            
            foreach (var datenSendung in versandmeldungen)
            {
                UpdateVersandmeldung(datenSendung, false, fehlertext);
            }
        }

        /// <summary>
        /// Sets the final status, replaces the shipment's protocol entry with a new one holding the
        /// message, and hands both the entry and the shipment to the session.
        /// </summary>
        protected void UpdateVersandmeldung(EveDatenSendung datenSendung, bool success, string message)
        {
            datenSendung.VersandStatus = success ? EveVersandStatus.Verarbeitet : EveVersandStatus.Fehlgeschlagen;
            datenSendung.ProtocolEntry = datenSendung.CreateProtocolEntry("eAU", "Meldungsstatus", datenSendung.Annahmestelle, Mandant);
            datenSendung.ProtocolEntry.Response = message;

            Session.Save(datenSendung.ProtocolEntry);
            Session.Update(datenSendung);
        }
    }
}
