/*
 * Reads a DaBPV reply package, stores answers and cancellations as DabpvMeldung records, and marks
 * the sent deliveries matched by each processing result. Process saves the raw file, parses it
 * with the factory chosen from its payload info and dispatches each Fachdaten item by type inside
 * its own try. Deliveries are searched inside each processing-result item, using the procedure
 * code carried by the file, and their status is set there and then. All items add to one error
 * list, which decides the status of every later delivery and the overall result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Entities;
using Quanedex.RvBea;
using Quanedex.RvBea.Abstractions;
using Quanedex.RvBea.DaBPV.Abstractions;
using Eve.MeldeDaten;
using NHibernate;

namespace Eve.Uebertragung
{
    public class APRResponseHandler : RvBeaResponseHandler, IResponseHandler
    {
        public APRResponseHandler(ISession session) : base(session)
        {
        }


        /// <summary>
        /// Verarbeitet eine Datei, die eine DaBPV-Rückmeldung enthält.
        /// Ordnet den Datensatz einer Versandmeldung zu und informiert den Mitarbeiter über den Verarbeitungsstatus.
        /// </summary>
        /// <param name="file">Erhaltene Rückmeldungsdatei</param>
        /// <param name="tenant">Aktueller Mandant</param>
        /// <param name="packageTransfers"></param>
        /// <returns></returns>
        public Result Process(EveFileInfo file, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            // The raw file is stored before the type check, so it is kept even for a payload that
            // cannot be read.
            SaveResponseBlob(file, "DaBPVRueck", "DaBPV", "dabpvdata.xml");

            if (!Payload.TryGetInfo(file.Data, out var info))
                return Result.Error("Der Typ der Rückmeldung kann von dieser Programmversion nicht verarbeitet werden.");
            var factory = Payload.GetFactory(info);
            var packageResponse = factory.FromXml(file.Data);

            // Gathers the deliveries from every processing result so that the returned Result
            // lists all of them.
            var allDeliveries = new List<EveDatenSendung>();
            var deliveryErrors = new List<string>();
            foreach (var item in packageResponse.Fachdaten)
            {
                try
                {
                    switch (item)
                    {
                        case IAntwort antwort:
                            WriteAntwort(antwort);
                            break;

                        case IKuendigungsMitteilung kuendigung:
                            WriteKuendigung(kuendigung);
                            break;

                        case IVerarbeitungsergebnis result:
                            // The lookup uses the file's own Verfahren rather than a fixed
                            // procedure code and runs once for each processing result.
                            var deliveries = FindeVersandmeldungen(file.Verfahren, packageResponse, tenant,
                                out var expected);
                            allDeliveries.AddRange(deliveries);
                            if (deliveries.Count == 0)
                                deliveryErrors.Add("Die Rückmeldung konnte in Olümp keiner Versandmeldung eindeutig zugeordnet werden. Suchparameter " + string.Join("/", expected));
                            // This deliveryResponse belongs to the current result item only.
                            ParseVerarbeitungsergebnis(result, deliveryErrors, out var deliveryResponse);

                            // Sendung vollständig übermittelt markieren.
                            var success = deliveryErrors.Count == 0;
                            // The success flag counts every error collected so far, including
                            // errors from earlier items. An unknown item before this result
                            // therefore marks these deliveries ResponseWithWarnings, while one
                            // after it does not.
                            foreach (var delivery in deliveries)
                            {
                                delivery.VersandStatus =
                                    success ? EveVersandStatus.Response : EveVersandStatus.ResponseWithWarnings;

                                delivery.ProtocolEntry = delivery.CreateProtocolEntry("rvBEA", "Rückmeldung", delivery.Annahmestelle, tenant);
                                // On failure the joined errors become the protocol text; otherwise
                                // the result text is used when there is one.
                                if (!success)
                                    delivery.ProtocolEntry.Response = string.Join("\n\n", deliveryErrors);
                                else if (deliveryResponse != null)
                                    delivery.ProtocolEntry.Response = deliveryResponse;

                                // The protocol entry is saved before the delivery that references
                                // it is updated.
                                Session.Save(delivery.ProtocolEntry);
                                Session.Update(delivery);
                            }

                            break;

                        default:
                            // Thrown and caught just below, which turns the unknown type into an
                            // error text and moves on to the next item.
                            throw new DaBPVResponseHandlingException(
                                $"Der Datensatz enthält von dieser Programmversion nicht verarbeitbare Bausteine (Typ {item.GetType().Name}).");
                    }
                }
                catch (DaBPVResponseHandlingException e)
                {
                    deliveryErrors.Add(e.Message);
                }
            }

            // The error array is null when nothing was collected; allDeliveries is empty if the
            // package held no processing result.
            return new Result(allDeliveries, deliveryErrors.Count == 0, deliveryErrors.Count > 0 ? deliveryErrors.ToArray() : null);
        }

        /// <summary>
        /// Verarbeitet einen Fehlercode zu einer eingereichten Datei.
        /// Ordnet den Datensatz einer Versandmeldung zu und informiert den Mitarbeiter über den Verarbeitungsstatus.
        /// </summary>
        /// <param name="fileName">Ursprünglicher Dateiname</param>
        /// <param name="senderId">Absenderkennung</param>
        /// <param name="receiverId">Empfängerkennung</param>
        /// <param name="error">Fehlercode / Fehlertext</param>
        /// <param name="tenant">Aktueller Mandant</param>
        /// <param name="packageTransfers"></param>
        /// <returns></returns>
        public Result ProcessError(string fileName, string senderId, string receiverId, string error, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            // packageTransfers is not used; the shared base handling gets the rvBEA label with the
            // DaBPV procedure code.
            return ProcessFileError("rvBEA", EveMeldeDatenVerfahrensKuerzel.BEA_DaBPV, fileName, senderId, receiverId, error, tenant);
        }

        private DabpvAnfrage FindeAnfrage(string messageId)
        {
            // Returns null when no request has this MessageId; the writers then save their record
            // without a Firma.
            return Session.Query<DabpvAnfrage>()
                .SingleOrDefault(x => x.MessageId == messageId);
        }

        private void WriteAntwort(IAntwort antwort)
        {
            var anfrage = FindeAnfrage(antwort.MessageIdRef);
            var dabpvMeldung = new DabpvMeldung();
            dabpvMeldung.MessageId = antwort.MessageId;
            dabpvMeldung.MessageIdRef = antwort.MessageIdRef;
            // Records created from an answer get Typ 0, while those from a cancellation get 1.
            dabpvMeldung.Typ = 0;
            dabpvMeldung.DatumAnfrage = antwort.DatumAnfrage;
            dabpvMeldung.DatumAntwort = antwort.DatumAntwort;
            // Set only when the answer has a value; otherwise the entity keeps its default.
            if (antwort.ElternEigenschaftAb.HasValue)
            {
                dabpvMeldung.ElterneigenschaftAb = antwort.ElternEigenschaftAb;
            }

            dabpvMeldung.Kundennummer = antwort.Kunde.Kundennummer;
            // These identifier fields are stored as empty strings, not null.
            dabpvMeldung.Absn = "";
            dabpvMeldung.Bbnr = "";
            dabpvMeldung.Bbnras = "";
            dabpvMeldung.Ordnungsbegriff = antwort.Kunde.Ordnungsbegriff;
            dabpvMeldung.Idnr = antwort.IdNr;
            dabpvMeldung.Test = false;
            dabpvMeldung.EmpfangenAm = DateTime.Now;
            dabpvMeldung.Verarbeitung = 0;
            if (anfrage != null)
            {
                dabpvMeldung.Firma = anfrage.Firma;
            }

            // The parent is saved first so that each child row below can reference it.
            Session.Save(dabpvMeldung);

            // Adds one DabpvMeldungKinder row per entry in Kinder; an empty list adds none.
            foreach (var kinderAb in antwort.Kinder)
            {
                var kinder = new DabpvMeldungKinder();
                kinder.DabpvMeldung = dabpvMeldung;
                kinder.AbDatum = kinderAb.AbDatum;
                kinder.Anzahl = kinderAb.Anzahl;
                Session.Save(kinder);
            }
        }

        private void WriteKuendigung(IKuendigungsMitteilung kuendigung)
        {
            var anfrage = FindeAnfrage(kuendigung.MessageIdRef);
            var dabpvMeldung = new DabpvMeldung();
            dabpvMeldung.MessageId = kuendigung.MessageId;
            dabpvMeldung.MessageIdRef = kuendigung.MessageIdRef;
            // Cancellations differ from answers: Typ 1, an empty Ordnungsbegriff, and no
            // ElterneigenschaftAb or child rows.
            dabpvMeldung.Typ = 1;
            dabpvMeldung.DatumAnfrage = kuendigung.DatumAnfrage;
            dabpvMeldung.DatumAntwort = kuendigung.DatumAntwort;
            dabpvMeldung.Kundennummer = kuendigung.Kunde.Kundennummer;
            dabpvMeldung.Absn = "";
            dabpvMeldung.Bbnr = "";
            dabpvMeldung.Bbnras = "";
            dabpvMeldung.Ordnungsbegriff = "";
            dabpvMeldung.Idnr = kuendigung.IdNr;
            dabpvMeldung.Test = false;
            dabpvMeldung.EmpfangenAm = DateTime.Now;
            dabpvMeldung.Verarbeitung = 0;
            if (anfrage != null)
            {
                dabpvMeldung.Firma = anfrage.Firma;
            }

            Session.Save(dabpvMeldung);
        }

        /// <summary>
        /// Process catches this per item and turns its message into an error text.
        /// </summary>
        private class DaBPVResponseHandlingException : System.Exception
        {
            public DaBPVResponseHandlingException(string message) : base(message)
            {
            }
        }
    }
}
