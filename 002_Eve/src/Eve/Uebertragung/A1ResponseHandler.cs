/*
 * Reads an A1 reply package, updates the matching outgoing A1 records and marks the sent
 * deliveries it belongs to as answered. ProcessA1Response first stores the raw file. It then
 * parses the file with the factory chosen from its payload info and looks up the deliveries once
 * for the whole package. Each Fachdaten item is dispatched by type: approvals and rejections
 * update a MeldungA1 found by its record id, value lists and processing results go to base-class
 * helpers, and unknown items become error texts. After the loop every matched delivery gets the
 * same status and a new protocol entry built from the collected errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Entities;
using Quanedex.RvBea;
using Quanedex.RvBea.A1.Abstractions;
using Quanedex.RvBea.Abstractions;
using Quanedex.RvBea.WertelisteAG.Abstractions;
using Eve.MeldeDaten;
using NHibernate;

namespace Eve.Uebertragung
{
    public class A1ResponseHandler : RvBeaResponseHandler, IResponseHandler
    {
        /// <summary>
        /// Values written to MeldungA1.Status: 1 by WriteBewilligung, 2 by WriteAblehnung and 3 by
        /// WriteAbweisung; each of these also sets Statusdatum to the current time.
        /// </summary>
        private const int StatusBewilligt = 1;

        private const int StatusAbgelehnt = 2;

        private const int StatusAbgewiesen = 3;

        public A1ResponseHandler(ISession session) : base(session)
        {
        }


        /// <summary>
        /// Verarbeitet eine Datei, die eine A1-Rückmeldung enthält.
        /// Ordnet den Datensatz einer Versandmeldung zu und informiert den Mitarbeiter über den Verarbeitungsstatus.
        /// </summary>
        /// <param name="response">Erhaltene Rückmeldungsdatei</param>
        /// <param name="mandant">Aktueller Mandant</param>
        /// <returns></returns>
        public Result ProcessA1Response(EveFileInfo response, Mandant mandant)
        {
            // The raw file is stored before the type check, so it is kept even when the payload is
            // not recognised and the method returns early.
            SaveResponseBlob(response, "A1Rueck", "A1", "a1data.xml");

            // An unrecognised payload yields an error result; no delivery is looked up or changed.
            if (!Payload.TryGetInfo(response.Data, out var info))
                return Result.Error("Der Typ der Rückmeldung kann von dieser Programmversion nicht verarbeitet werden.");
            var factory = Payload.GetFactory(info);
            var packageResponse = factory.FromXml(response.Data);

            var deliveryErrors = new List<string>();
            string deliveryResponse = null;
            // Deliveries are looked up once for the whole package; expected receives the search
            // parameters, which are used only in the unmatched text.
            var deliveries = FindeVersandmeldungen(EveMeldeDatenVerfahrensKuerzel.BEA_A1_Obj1, packageResponse,
                mandant, out var expected);

            // Each item runs in its own try, so a failed lookup records its message and the loop
            // continues with the next item.
            foreach (var item in packageResponse.Fachdaten)
            {
                try
                {
                    switch (item)
                    {
                        case IA1Bewilligung bewilligung:
                            WriteBewilligung(bewilligung);
                            break;

                        case IA1Ablehnung ablehnung:
                            WriteAblehnung(ablehnung);
                            break;

                        case IWertelisteAG list:
                            WriteWerteliste(factory, response, packageResponse, list, mandant);
                            break;

                        case IVerarbeitungsergebnis result:
                            // The unmatched message is added only if it is not recorded yet, so
                            // several processing results in one package produce it at most once.
                            var unmatched = "Die Rückmeldung konnte in Olümp keiner Versandmeldung eindeutig zugeordnet werden. Suchparameter " +
                                            string.Join("/", expected);
                            if (deliveries.Count == 0 && !deliveryErrors.Contains(unmatched))
                                deliveryErrors.Add(unmatched);
                            // deliveryResponse is overwritten by every processing result, so the
                            // protocol entries receive the value from the last one.
                            ParseVerarbeitungsergebnis(result, deliveryErrors, out deliveryResponse);
                            break;

                        // Unknown item types are recorded as errors rather than thrown, so they
                        // also turn every delivery to ResponseWithWarnings.
                        default:
                            deliveryErrors.Add(
                                $"Der Datensatz enthält von dieser Programmversion nicht verarbeitbare Bausteine (Typ {item.GetType().Name}).");
                            break;
                    }
                }
                catch (A1ResponseHandlingException e)
                {
                    deliveryErrors.Add(e.Message);
                }
            }

            // Sendung als erledigt markieren oder Fehler anzeigen.
            var success = deliveryErrors.Count == 0;

            // All deliveries share one outcome: a single error from any item in the package marks
            // all of them ResponseWithWarnings.
            foreach (var delivery in deliveries)
            {
                delivery.VersandStatus =
                    success ? EveVersandStatus.Response : EveVersandStatus.ResponseWithWarnings;

                delivery.ProtocolEntry = delivery.CreateProtocolEntry("A1", "Rückmeldung", delivery.Annahmestelle, mandant);

                // On failure all collected errors are joined with blank lines; on success the
                // result text is used only if one was produced, otherwise Response keeps whatever
                // CreateProtocolEntry set.
                if (!success)
                    delivery.ProtocolEntry.Response = string.Join("\n\n", deliveryErrors);
                else if (deliveryResponse != null)
                    delivery.ProtocolEntry.Response = deliveryResponse;

                // The new protocol entry is saved before the delivery that references it is
                // updated.
                Session.Save(delivery.ProtocolEntry);
                Session.Update(delivery);
            }

            // The error array is null, not empty, when nothing went wrong; the delivery list may
            // be empty.
            return new Result(deliveries, success, deliveryErrors.Count > 0 ? deliveryErrors.ToArray() : null);
        }

        /// <summary>
        /// Verarbeitet einen Fehlercode zu einer eingereichten Datei.
        /// Ordnet den Datensatz einer Versandmeldung zu und informiert den Mitarbeiter über den Verarbeitungsstatus.
        /// </summary>
        /// <param name="fileName">Ursprünglicher Dateiname</param>
        /// <param name="absenderBn">Betriebsnummer des Absenders</param>
        /// <param name="empfaengerBn">Betriebsnummer des Empfängers</param>
        /// <param name="error">Fehlercode / Fehlertext</param>
        /// <param name="mandant">Aktueller Mandant</param>
        /// <returns></returns>
        public Result ProcessA1FileError(string fileName, string absenderBn, string empfaengerBn, string error, Mandant mandant)
        {
            // Hands the A1 label and A1 procedure code to the shared base handling.
            return ProcessFileError("A1", EveMeldeDatenVerfahrensKuerzel.BEA_A1_Obj1, fileName, absenderBn, empfaengerBn, error, mandant);
        }

        /// <inheritdoc />
        protected override void WriteAbweisung(IVerarbeitungsergebnisDatensatzabweisungKernpruefung abweisung)
        {
            // Throws A1ResponseHandlingException if the id is not numeric or no record exists.
            var a1 = FindeAusgangsmeldung(abweisung.Datensatz_ID);
            a1.Status = StatusAbgewiesen;
            a1.Statusdatum = DateTime.Now;

            var errorMessages = new List<string>();
            foreach (var error in abweisung.Fehlercode)
            {
                // The record's previous Message is passed to the formatter for every error code
                // and is replaced only afterwards by the combined text.
                var errorMessage = A1ErrorTextMapping.FormatErrorMessage(a1.Message,
                    error.Fehlernummer, error.Fehlertext);

                errorMessages.Add(errorMessage);
            }

            // Example: two error codes give the header line followed by the two formatted texts,
            // separated by a blank line.
            a1.Message = $"Die Abweisung wurde am {DateTime.Now:f} eingelesen.\n\nFehlercodes:\n" +
                         string.Join("\n\n", errorMessages);
            Session.Update(a1);
        }

        private void WriteBewilligung(IA1Bewilligung bewilligung)
        {
            var A1 = FindeAusgangsmeldung(bewilligung.Angaben_Arbeitgeber.Datensatz_ID_Ursprungsmeldung);
            A1.Status = StatusBewilligt;
            A1.Statusdatum = DateTime.Now;
            // Up to three PDFs are copied by position: index 0 to Data, 1 to PDFDatei_1 and 2 to
            // PDFDatei_2. A missing or null entry leaves the stored value unchanged, and entries
            // after the third are ignored.
            if (bewilligung.Bescheinigung_PDF_V2 != null)
            {
                if (bewilligung.Bescheinigung_PDF_V2.Length >= 1 && bewilligung.Bescheinigung_PDF_V2[0] != null)
                {
                    A1.Data = bewilligung.Bescheinigung_PDF_V2[0];
                }

                if (bewilligung.Bescheinigung_PDF_V2.Length >= 2 && bewilligung.Bescheinigung_PDF_V2[1] != null)
                {
                    A1.PDFDatei_1 = bewilligung.Bescheinigung_PDF_V2[1];
                }

                if (bewilligung.Bescheinigung_PDF_V2.Length >= 3 && bewilligung.Bescheinigung_PDF_V2[2] != null)
                {
                    A1.PDFDatei_2 = bewilligung.Bescheinigung_PDF_V2[2];
                }
            }

            A1.Message = $"Die Bewilligung wurde am {DateTime.Now:f} eingelesen: {bewilligung.Hinweistext}";
            Session.Update(A1);
        }

        private void WriteAblehnung(IA1Ablehnung ablehnung)
        {
            var A1 = FindeAusgangsmeldung(ablehnung.Angaben_Arbeitgeber.Datensatz_ID_Ursprungsmeldung);
            A1.Status = StatusAbgelehnt;
            A1.Statusdatum = DateTime.Now;
            if (ablehnung.Bescheinigung_PDF != null)
            {
                // Same positional mapping as for approvals, read from Bescheinigung_PDF instead of
                // Bescheinigung_PDF_V2.
                if (ablehnung.Bescheinigung_PDF.Length >= 1 && ablehnung.Bescheinigung_PDF[0] != null)
                {
                    A1.Data = ablehnung.Bescheinigung_PDF[0];
                }

                if (ablehnung.Bescheinigung_PDF.Length >= 2 && ablehnung.Bescheinigung_PDF[1] != null)
                {
                    A1.PDFDatei_1 = ablehnung.Bescheinigung_PDF[1];
                }

                if (ablehnung.Bescheinigung_PDF.Length >= 3 && ablehnung.Bescheinigung_PDF[2] != null)
                {
                    A1.PDFDatei_2 = ablehnung.Bescheinigung_PDF[2];
                }
            }

            // The detailed text is split on ';' and each part is trimmed. The first part becomes
            // the reason and the second the hint: "X ; Y" gives "X" and "Y", text without ';'
            // gives an empty hint, and any further parts are dropped.
            var errorText = A1ErrorTextMapping.GetDetailedErrorText(ablehnung.Gruende_Ablehnung.Ablehnungsgrund);
            var errorMessage = string.Empty;
            var errorHint = string.Empty;
            // A null or blank text leaves both parts empty, so the message still shows both
            // headings, with nothing under them.
            if (!string.IsNullOrWhiteSpace(errorText))
            {
                var parts = errorText.Split(';').Select(p => p.Trim()).ToArray();
                errorMessage = parts.Length > 0 ? parts[0] : string.Empty;
                errorHint = parts.Length > 1 ? parts[1] : string.Empty;
            }

            A1.Message = $"Die Ablehnung wurde am {DateTime.Now:f} eingelesen.\n\n" + "Ablehnungsgrund:\n" +
                         errorMessage + "\n\nHinweis:\n" + errorHint;

            Session.Update(A1);
        }

        private MeldungA1 FindeAusgangsmeldung(string datensatzId)
        {
            // A non-numeric id such as "12a" fails here, before any query is run.
            if (!int.TryParse(datensatzId, out var id))
                throw new A1ResponseHandlingException("Die Datensatz-ID " + datensatzId + " ist nicht gültig");

            // The method returns the record or throws, so callers never receive null.
            var A1 = Session.Query<MeldungA1>()
                .SingleOrDefault(x => x.Id == id);

            if (A1 == null)
                throw new A1ResponseHandlingException(
                    $"Die A1-Meldung zur Rückmeldung wurde nicht gefunden. (ID {id})");

            return A1;
        }

        /// <summary>
        /// Both explicit interface members ignore packageTransfers and forward to the public
        /// methods.
        /// </summary>
        Result IResponseHandler.Process(EveFileInfo file, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            return ProcessA1Response(file, tenant);
        }

        Result IResponseHandler.ProcessError(string fileName, string senderId, string receiverId, string error, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            return ProcessA1FileError(fileName, senderId, receiverId, error, tenant);
        }


        /// <summary>
        /// ProcessA1Response catches this per item and turns its message into an error text instead
        /// of stopping the package.
        /// </summary>
        private class A1ResponseHandlingException : System.Exception
        {
            public A1ResponseHandlingException(string message) : base(message)
            {
            }
        }
    }
}
