/*
 * Reads an rvBEA reply package. Incoming requests become stored company reply records, value lists
 * go to the base-class helper, and processing results mark the matching sent deliveries.
 * ProcessARV saves the raw file, parses it with the factory chosen from its payload info, and
 * dispatches each Fachdaten item by type inside its own try. An unknown company, request kind or
 * item type raises ARVResponseHandlingException; that becomes an error text and processing goes
 * on. WriteAnforderung finds the company for the tenant, maps the request code to a reply type and
 * stores a new package that copies the incoming header and request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Entities;
using Quanedex.RvBea;
using Quanedex.RvBea.Abstractions;
using Quanedex.RvBea.Bea.Abstractions;
using Quanedex.RvBea.WertelisteAG.Abstractions;
using Eve.MeldeDaten;
using NHibernate;

namespace Eve.Uebertragung
{
    public class ARVResponseHandler : RvBeaResponseHandler, IResponseHandler
    {
        public ARVResponseHandler(ISession session) : base(session)
        {
        }

        /// <summary>
        /// Verarbeitet eine Datei, die eine rvbea-Rückmeldung enthält.
        /// Ordnet den Datensatz einer Versandmeldung zu und informiert den Mitarbeiter über den Verarbeitungsstatus.
        /// </summary>
        /// <param name="file">Erhaltene Rückmeldungsdatei</param>
        /// <param name="mandant">Aktueller Mandant</param>
        /// <returns></returns>
        public Result ProcessARV(EveFileInfo file, Mandant mandant)
        {
            // The raw file is stored before the type check, so it is kept even when the method
            // returns early.
            SaveResponseBlob(file, "rvBEARueck", "rvBEA", "rvbeadata.xml");

            if (!Payload.TryGetInfo(file.Data, out var info))
                return Result.Error("Der Typ der Rückmeldung kann von dieser Programmversion nicht verarbeitet werden.");
            var factory = Payload.GetFactory(info);
            var packageResponse = factory.FromXml(file.Data);

            // Collects the deliveries from every processing result for the returned Result.
            var allDeliveries = new List<EveDatenSendung>();
            var errors = new List<string>();
            foreach (var item in packageResponse.Fachdaten)
            {
                try
                {
                    switch (item)
                    {
                        case IAnforderung anforderung:
                            WriteAnforderung(factory, file, packageResponse, anforderung, mandant);
                            break;

                        case IWertelisteAG list:
                            WriteWerteliste(factory, file, packageResponse, list, mandant);
                            break;

                        case IVerarbeitungsergebnis result:
                            // Searched once per processing result with the fixed rvBEA procedure
                            // code; expected appears only in the unmatched text.
                            var deliveries = FindeVersandmeldungen(EveMeldeDatenVerfahrensKuerzel.BEA_rvBEA,
                                packageResponse, mandant, out var expected);
                            allDeliveries.AddRange(deliveries);
                            if (deliveries.Count == 0)
                                errors.Add("Die Rückmeldung konnte in Olümp keiner Versandmeldung eindeutig zugeordnet werden. Suchparameter " + string.Join("/", expected));
                            ParseVerarbeitungsergebnis(result, errors, out var deliveryResponse);

                            // Sendung vollständig übermittelt markieren.
                            var success = errors.Count == 0;
                            // The success flag covers every error collected so far, including
                            // errors from earlier items in the package, not just this result.
                            foreach (var delivery in deliveries)
                            {
                                delivery.VersandStatus =
                                    success ? EveVersandStatus.Response : EveVersandStatus.ResponseWithWarnings;

                                delivery.ProtocolEntry = delivery.CreateProtocolEntry("rvBEA", "Rückmeldung", delivery.Annahmestelle, mandant);
                                // On failure the joined errors become the protocol text; otherwise
                                // the result text is used when there is one.
                                if (!success)
                                    delivery.ProtocolEntry.Response = string.Join("\n\n", errors);
                                else if (deliveryResponse != null)
                                    delivery.ProtocolEntry.Response = deliveryResponse;

                                Session.Save(delivery.ProtocolEntry);
                                Session.Update(delivery);
                            }

                            break;

                        default:
                            // Caught just below, so an unknown item adds an error text and the
                            // loop continues.
                            throw new ARVResponseHandlingException(
                                $"Der Datensatz enthält von dieser Programmversion nicht verarbeitbare Bausteine (Typ {item.GetType().Name}).");
                    }
                }
                catch (ARVResponseHandlingException e)
                {
                    errors.Add(e.Message);
                }
            }

            // The error array is null when there were no errors; allDeliveries is empty if no
            // processing result was present.
            return new Result(allDeliveries, errors.Count == 0, errors.Count > 0 ? errors.ToArray() : null);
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
        public Result ProcessARVFileError(string fileName, string absenderBn, string empfaengerBn, string error, Mandant mandant)
        {
            // Hands the rvBEA label and procedure code to the shared base handling.
            return ProcessFileError("rvBEA", EveMeldeDatenVerfahrensKuerzel.BEA_rvBEA, fileName, absenderBn, empfaengerBn, error, mandant);
        }

        private void WriteAnforderung(IRvBeaFactory factory, EveFileInfo file, IRvBea rvbea, IAnforderung anforderung, Mandant mandant)
        {
            // suche Firma oder Betriebsstätte für diesen Mandanten mit der Betriebsnr. aus der Anfrage
            var firma = Session.Query<Firma>().FirstOrDefault(x =>
                x.Mandant.Id == mandant.Id && x.Betriebsnummer == anforderung.Steuerungsdaten.Bbnrvu);

            if (firma == null)
            {
                // If no company has the number, a Betriebsstaette of the same tenant with that
                // number is tried and its owning Firma is used.
                firma = Session.Query<Betriebsstaette>().FirstOrDefault(x =>
                    x.Firma.Mandant.Id == mandant.Id && x.Betriebsnummer == anforderung.Steuerungsdaten.Bbnrvu)?.Firma;
            }

            // If neither lookup matched, the method throws, so no reply record is written for an
            // unknown number.
            if (firma == null)
            {
                throw new ARVResponseHandlingException("Die Firma oder Betriebsstätte mit der Betriebsnummer " +
                                                       anforderung.Steuerungsdaten.Bbnrvu + " ist nicht bekannt.");
            }

            // suche Anfragetyp, für den eine Antwort erstellt werden kann
            FirmaRueckmeldungTyp antwortTyp;
            // Only the listed request codes are supported; any other code throws before anything
            // is saved.
            switch (anforderung.Steuerungsdaten.Anfgr)
            {
                // Anforderung Elterngeld-Daten
                case "GML57":
                    antwortTyp = FirmaRueckmeldungTyp.ElterngeldAnfrage;
                    break;

                // Anforderung Meldedaten
                case "ZUZA":
                case "ELFE":
                case "BEEG":
                    antwortTyp = FirmaRueckmeldungTyp.MeldeDatenAnfrage;
                    break;

                default:
                    throw new ARVResponseHandlingException(
                        "Die Art der Anforderung wird von dieser Programmversion nicht unterstützt (" + anforderung.Steuerungsdaten.Anfgr + ")");
            }

            // Antwort erstellen
            var antwort = factory.CreateNew();
            // The reply copies the incoming header fields one by one and carries the original
            // request as its only Fachdaten item.
            antwort.Vorlaufsatz.Absendernummer = rvbea.Vorlaufsatz.Absendernummer;
            antwort.Vorlaufsatz.Empfaengernummer = rvbea.Vorlaufsatz.Empfaengernummer;
            antwort.Vorlaufsatz.Dateifolgenummer = rvbea.Vorlaufsatz.Dateifolgenummer;
            antwort.Vorlaufsatz.Datum_Erstellung = rvbea.Vorlaufsatz.Datum_Erstellung;
            antwort.Vorlaufsatz.Verfahrensmerkmal = rvbea.Vorlaufsatz.Verfahrensmerkmal;
            antwort.Fachdaten.Add(anforderung);

            // A single timestamp is used for Create and Change, so both are equal on the new
            // record.
            var now = DateTime.Now;
            // The record is stored with Status 0, the original file name and the reply serialised
            // as XML.
            var rueckmeldung = new FirmaRueckmeldung
            {
                Type = antwortTyp,
                Status = 0,
                Change = now,
                Create = now,
                Firma = firma,
                FileName = file.Dateiname.OriginalName,
                Data = antwort.ToXmlString(true)
            };
            Session.Save(rueckmeldung);
        }

        /// <summary>
        /// Both explicit interface members ignore packageTransfers and forward to the public
        /// methods.
        /// </summary>
        ResponseHandlerBase.Result IResponseHandler.Process(EveFileInfo file, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            return ProcessARV(file, tenant);
        }

        ResponseHandlerBase.Result IResponseHandler.ProcessError(string fileName, string senderId, string receiverId, string error, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            return ProcessARVFileError(fileName, senderId, receiverId, error, tenant);
        }

        /// <summary>
        /// ProcessARV catches this per item and turns its message into an error text.
        /// </summary>
        private class ARVResponseHandlingException : System.Exception
        {
            public ARVResponseHandlingException(string message) : base(message)
            {
            }
        }
    }
}
