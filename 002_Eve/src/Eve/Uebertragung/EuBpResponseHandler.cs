/*
 * Processes the packages returned for euBP requests over eXTra 1.3 and records their outcome.
 * Handle matches each package to a stored EveDatenSendung of the current Mandant by its original
 * request ID, then dispatches by payload: an arbitrary file is saved as an audit result, a
 * processing log sets the transfer's send status, and a status message updates the transfer and
 * the referenced euBP message and stores correction records. Each package normally leaves one
 * ExtraQueryProcessingResult in Results; packages that could not be handled are marked failed and
 * set SaveToBlob. Both accumulate over repeated Handle calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Quanedex.Entities;
using Quanedex.Entities.Enums;
using Deuev.Pocos;
using Eve.DB;
using Eve.MeldeDaten;
using Eve.MeldeDaten.EuBp;
using Eve.Uebertragung.Extra13;
using Eve.Uebertragung.EuBp;
using ExtraStandard;
using NHibernate;
using NHibernate.Linq;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Handler für (initale und asynchrone) Antworten zu euBP.
    /// </summary>
    public class EuBpResponseHandler
    {
        /// <summary>
        /// Compared with the trimmed Statuscode by exact, case-sensitive match; a match cancels the
        /// transfer and marks the euBP message as faulty, any other code counts as success.
        /// </summary>
        private static readonly string[] StatusFehler = {
            "F30", // GBSL-ID nicht gefunden
            "F23", // Abgabegrundkennung fehlt
            "E23", // Abgabegrundkennung fehlt
            "F24", // unzulässige Abgabegrundkennung
            "E24"  // unzulässige Abgabegrundkennung
        };

        /// <summary>
        /// Takes the whole run of 8 to 13 digits just before an underscore in the file name as the
        /// company number. If nothing matches, the audit result is stored without a company.
        /// </summary>
        private static readonly Regex PruefbescheidBbnrvuRegex = new Regex(@".*(?<!\d)(?<bbnrvu>\d{8,13})_.*");

        /// <summary>
        /// The greedy prefix makes this take the eight digits directly before the last dot that is
        /// followed by word characters, e.g. a name ending in eight digits and ".pdf" yields those
        /// digits; HandleReport parses them as yyyyMMdd and leaves the date null if they are no
        /// valid date.
        /// </summary>
        private static readonly Regex PruefbescheidEndePruefzeitraumRegex = new Regex(@".*(?<endepruefzeitraum>\d{8})\.\w+");

        private readonly ISession _session;
        private readonly Mandant _mandant;
        /// <summary>
        /// One entry per handled package, appended only by AddResult and never cleared.
        /// </summary>
        private readonly List<ExtraQueryProcessingResult> _results = new List<ExtraQueryProcessingResult>();

        public EuBpResponseHandler(ISession session, Mandant mandant)
        {
            _session = session;
            _mandant = mandant;
        }

        /// <summary>
        /// Set by HandleUnprocessed whenever a package could not be handled; never reset by this
        /// class.
        /// </summary>
        public bool SaveToBlob { get; private set; }

        public IReadOnlyList<ExtraQueryProcessingResult> Results => _results;

        /// <summary>
        /// Packages are handled one at a time; an exception in one is caught, recorded as a failed
        /// result, and the loop goes on with the next.
        /// </summary>
        public void Handle(IReadOnlyCollection<ExtraMessagePackage> packages)
        {
            foreach (ExtraMessagePackage package in packages)
            {
                // The request ID must parse to the numeric EveDatenSendungId; otherwise the failed
                // result has no linked transfer.
                if (!EuBpRequestId.TryParse(package.ExtraPackage.OriginalRequestId, out int transmissionIndex))
                {
                    HandleUnprocessed(package, "Die Antwort enthielt eine ungültige Request-ID.");
                    continue;
                }

                // Only transfers of this handler's Mandant match, so an ID that belongs to another
                // tenant counts as not found.
                EveDatenSendung? transmission = _session.Query<EveDatenSendung>()
                    .FirstOrDefault(x => x.MeldeDaten.Mandant == _mandant && x.EveDatenSendungId == transmissionIndex);
                if (transmission == null)
                {
                    HandleUnprocessed(package, "Die Datensendung mit der angegebenen ID ist nicht in der Datenbank vorhanden.");
                    continue;
                }

                try
                {
                    if (package.File is ArbitraryFileInfo arbitraryFile)
                    {
                        // AddResult runs only after the report is stored; if storing throws, the
                        // catch adds a failed result instead.
                        HandleReport(package, transmission, arbitraryFile);
                        AddResult(package, transmission);
                        continue;
                    }

                    if (package.File is EuBpPayloadInfo eubp)
                    {
                        switch (eubp.EuBpType)
                        {
                            case EuBpPayloadType.Sendung:
                                // A Sendung payload is not accepted as an answer and is recorded
                                // as failed with the transfer linked.
                                HandleUnprocessed(package, "Die Antwort war ein ungültiger euBP-Typ.", transmission);
                                break;

                            case EuBpPayloadType.Verarbeitungsprotokoll:
                                HandleProcessingResult(package, transmission, eubp);
                                AddResult(package, transmission, eubp);
                                break;

                            case EuBpPayloadType.Statusmeldung:
                                HandleStatus(package, transmission, eubp);
                                AddResult(package, transmission, eubp);
                                break;

                            default:
                                // An unknown payload type throws here and ends up in the catch
                                // below as a failed result.
                                throw new ArgumentOutOfRangeException();
                        }

                        continue;
                    }

                    HandleUnprocessed(package, "Die Antwort war keine gültige euBP-Nachricht.", transmission);
                }
                catch (System.Exception ex)
                {
                    // Changes the handlers already flushed before the exception are not undone
                    // here.
                    HandleUnprocessed(package, "Beim Verarbeiten der Meldung trat ein Fehler auf: " + ex.Message, transmission);
                }
            }
        }

        /// <summary>
        /// Stores an arbitrary response file as an EuBPPruefergebnis. Company number and end of the
        /// audit period come from the generated file name; no match leaves the field null, and a
        /// number that matches no Firma leaves Firma null while Betriebsnummer still keeps the
        /// number.
        /// </summary>
        private void HandleReport(ExtraMessagePackage package, EveDatenSendung transmission, ArbitraryFileInfo file)
        {
            string fileName = file.GeneriereDateiname("Prüfbescheid");

            Match match = PruefbescheidBbnrvuRegex.Match(fileName);
            string bbnrvu = match.Success ? match.Groups["bbnrvu"].Value : null;

            match = PruefbescheidEndePruefzeitraumRegex.Match(fileName);
            string endePruefzeitraum = match.Success ? match.Groups["endepruefzeitraum"].Value : null;

            DateTime? endePruefzeitraumDate = null;
            if (endePruefzeitraum is not null
                && DateTime.TryParseExact(
                    endePruefzeitraum,
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime endePruefzeitraumDateTime))
            {
                endePruefzeitraumDate = endePruefzeitraumDateTime;
            }

            Firma? firma = null;
            if (bbnrvu != null)
                firma = _session.Query<Firma>().FirstOrDefault(x => x.Betriebsnummer == bbnrvu);

            var pruefbescheid = new EuBPPruefergebnis
            {
                Dateiname = fileName,
                Daten = file.Data,
                DatumErstellung = DateTime.Now,
                EndePruefzeitraum = endePruefzeitraumDate,
                Mandant = _mandant,
                Firma = firma,
                Betriebsnummer = bbnrvu
            };

            _session.Save(pruefbescheid);
            _session.Flush();
        }

        /// <summary>
        /// Applies a status message: the euBP message it refers to is looked up by
        /// AktenzeichenAbsender parsed as an integer ID, the transfer gets a protocol entry and is
        /// cancelled on an error code, and a found message gets status, date and text. Corrections
        /// are stored even without a status message, then linked to no euBP message.
        /// </summary>
        private void HandleStatus(ExtraMessagePackage package, EveDatenSendung transmission, EuBpPayloadInfo eubp)
        {
            EuBPMeldung? meldung = null;
            if (eubp.Statusmeldung is not null)
            {
                // get corresponding euBP message by the sender's file reference
                if (!string.IsNullOrEmpty(eubp.Statusmeldung.AktenzeichenAbsender))
                {
                    if (int.TryParse(eubp.Statusmeldung.AktenzeichenAbsender, out int originalmeldungId))
                        meldung = _session.Query<EuBPMeldung>().FirstOrDefault(x => x.Id == originalmeldungId);
                }

                // Statuscode is trimmed before the lookup, e.g. "F30 " counts as an error.
                bool isError = StatusFehler.Contains(eubp.Statusmeldung.Statuscode.Trim());

                // Without an error code the transfer's send status stays as it was.
                if (isError)
                    transmission.VersandStatus = EveVersandStatus.Versandabbruch;

                string protocolText = eubp.Statusmeldung.Statustext + " (" + eubp.Statusmeldung.Statuscode + ")";
                transmission.ProtocolEntry = transmission.CreateProtocolEntry("euBP", "Statusmeldung", transmission.Annahmestelle, _mandant);
                // Cut to 255 characters for the protocol entry; the euBP message below gets the
                // full text.
                transmission.ProtocolEntry.Response = StringUtils.MaxLength(protocolText, 255);

                _session.Save(transmission.ProtocolEntry);
                _session.Update(transmission);
                _session.Flush();

                if (meldung != null)
                {
                    meldung.Status = isError ? DeuevMessageStatus.OrgmeldungMitFehler : DeuevMessageStatus.OrgmeldungOk;
                    meldung.StatusDatum = DateTime.Now;
                    meldung.StatusText = protocolText;

                    _session.Update(meldung);
                    _session.Flush();
                }
            }

            if (eubp.Korrekturen != null)
            {
                foreach (EuBpMeldungskorrekturInfo korrekturInfo in eubp.Korrekturen)
                {
                    // An exception from one correction stops the remaining ones; corrections saved
                    // before it stay flushed.
                    HandleKorrektursatz(korrekturInfo, meldung);
                }
            }
        }

        /// <summary>
        /// Stores one EuBPMeldungskorrektur per contribution record of a correction, linked to the
        /// matching person, the euBP message and, if found, the original DEÜV message.
        /// </summary>
        private void HandleKorrektursatz(EuBpMeldungskorrekturInfo info, EuBPMeldung? eubpMeldung)
        {
            // get corresponding person
            Person? person = null;
            // Deleted persons are never matched; with an employer number given, the person must
            // belong to a company or a site with that number.
            IQueryable<Person> firstQueryable = _session.Query<Person>().Where(x => !x.IstGeloescht);
            if (!string.IsNullOrEmpty(info.Korrektur.ArbeitgeberBetriebsnummer))
                firstQueryable = firstQueryable.Where(x => x.Firma.Betriebsnummer == info.Korrektur.ArbeitgeberBetriebsnummer || x.Betriebsstaette.Betriebsnummer == info.Korrektur.ArbeitgeberBetriebsnummer);

            // The personnel number is tried first and the insurance number only when that finds no
            // one, e.g. a personnel number that matches nobody can still be resolved by insurance
            // number.
            if (!string.IsNullOrEmpty(info.Korrektur.Personalnummer))
                person = firstQueryable.FirstOrDefault(x => x.Personalnummer == info.Korrektur.Personalnummer);

            if (person == null && !string.IsNullOrEmpty(info.Korrektur.Versicherungsnummer))
                person = firstQueryable.FirstOrDefault(x => x.RVN == info.Korrektur.Versicherungsnummer);

            // Without a person the whole package fails in Handle's catch and none of this
            // correction's records are stored.
            if (person == null)
                throw new InvalidOperationException("Eine Person mit den Angaben AG-BNr " + info.Korrektur.ArbeitgeberBetriebsnummer + ", Pers-Nr " + info.Korrektur.Personalnummer + ", Vers-Nr " + info.Korrektur.Versicherungsnummer + " wurde nicht gefunden.");

            // get corresponding original message
            DeuevMeldung? originalmeldung = null;
            // Only the first listed original message counts; a missing or non-numeric DatensatzId
            // leaves Originalmeldung null.
            IDsumUrsprInfo? ursprungsmeldung = info.Ursprungsmeldung?.Ursprungsmeldungen.FirstOrDefault();
            if (ursprungsmeldung?.DatensatzId is not null)
            {
                if (int.TryParse(ursprungsmeldung.DatensatzId, out int originalmeldungId))
                {
                    originalmeldung = _session.Query<DeuevMeldung>().FirstOrDefault(x => x.Id == originalmeldungId);
                }
            }

            foreach (IDsgmRueckInfo sumRueck in info.Korrektur.Rueckmeldungen)
            {
                // Firma is taken from the person found, while Betriebsnummer keeps the number
                // given in the correction.
                var korrektur = new EuBPMeldungskorrektur
                {
                    Person = person,
                    Firma = person.Firma,
                    Personalnummer = info.Korrektur.Personalnummer,
                    Versicherungsnummer = info.Korrektur.Versicherungsnummer,
                    Betriebsnummer = info.Korrektur.ArbeitgeberBetriebsnummer,
                    BeitragsgrAV = sumRueck.BeitragsgrAV,
                    BeitragsgrKV = sumRueck.BeitragsgrKV,
                    BeitragsgrPV = sumRueck.BeitragsgrPV,
                    BeitragsgrRV = sumRueck.BeitragsgrRV,
                    DatumErstellung = info.Korrektur.Erstellungsdatum,
                    EntgeltdifferenzGsv = (double)sumRueck.EntgeltdifferenzGsv,
                    EntgeltdifferenzRentenberechnung = sumRueck.EntgeltdifferenzRentenberechnung,
                    KrankenkasseBetriebsnummer = sumRueck.BetriebsnummerKrankenkasse,
                    NachberechnungBeginn = sumRueck.ZeitraumBeginn,
                    NachberechnungEnde = sumRueck.ZeitraumEnde,
                    EuBPMeldung = eubpMeldung,
                    Originalmeldung = originalmeldung
                };

                _session.Save(korrektur);
                _session.Flush();
            }
        }

        /// <summary>
        /// Records a processing log: the response ID becomes the transfer's ReceiverMessageId and
        /// its status becomes Versendet, or Versandabbruch if the log holds errors. Only with
        /// errors is a protocol entry written and the referenced euBP message marked faulty; the
        /// transfer is updated and flushed in both cases.
        /// </summary>
        private void HandleProcessingResult(ExtraMessagePackage package, EveDatenSendung transmission, EuBpPayloadInfo eubp)
        {
            transmission.ReceiverMessageId = package.ExtraPackage.ResponseId;
            transmission.VersandStatus = eubp.ContainsAnyErrors ? EveVersandStatus.Versandabbruch : EveVersandStatus.Versendet;

            if (eubp.ContainsAnyErrors)
            {
                // get corresponding euBP message by the sender's file reference
                EuBPMeldung? eubpMeldung = null;
                if (!string.IsNullOrEmpty(eubp.AktenzeichenAbsender))
                {
                    if (int.TryParse(eubp.AktenzeichenAbsender, out int originalmeldungId))
                        eubpMeldung = _session.Query<EuBPMeldung>().FirstOrDefault(x => x.Id == originalmeldungId);
                }

                // Each error becomes a line "FE (KE)"; the joined text is cut to 255 characters
                // for the protocol entry but stored whole on the euBP message.
                string errorText = string.Join("\n", eubp.Fehler.Select(x => x.FE + " (" + x.KE + ")"));

                transmission.ProtocolEntry = transmission.CreateProtocolEntry("euBP", "Verarbeitungsprotokoll", transmission.Annahmestelle, _mandant);
                transmission.ProtocolEntry.Response = StringUtils.MaxLength(errorText, 255);

                _session.Save(transmission.ProtocolEntry);

                if (eubpMeldung != null)
                {
                    eubpMeldung.Status = DeuevMessageStatus.OrgmeldungMitFehler;
                    eubpMeldung.StatusDatum = DateTime.Now;
                    eubpMeldung.StatusText = errorText;
                    _session.Update(eubpMeldung);
                }
            }

            _session.Update(transmission);
            _session.Flush();
        }

        /// <summary>
        /// Adds a failed result and puts the reason in front of any text built from the package's
        /// flags, e.g. reason R and flag text T give R, a CRLF, then T.
        /// </summary>
        private void HandleUnprocessed(ExtraMessagePackage package, string reason, EveDatenSendung? transmission = null)
        {
            SaveToBlob = true;

            EveServerFeedback result = AddResult(package, transmission);
            result.Success = false;

            if (!string.IsNullOrEmpty(result.ErrorMessage))
                result.ErrorMessage = reason + "\r\n" + result.ErrorMessage;
            else
                result.ErrorMessage = reason;
        }

        /// <summary>
        /// Builds one acknowledgement request for the package and appends it, with the flags and
        /// the linked transfer if any, to Results. Blob IDs come from the request ID, e.g. request
        /// ID Q gives Query/Q/request.xml, Query/Q/query.xml and Query/Q/response.xml. The
        /// acknowledgement fails when the payload has errors or any flag weight is an error.
        /// </summary>
        private EveServerFeedback AddResult(ExtraMessagePackage package, EveDatenSendung? transmission, EuBpPayloadInfo? payload = null)
        {
            string requestId = package.Response.TransportHeader.RequestDetails.RequestID.Value;
            string responseId = package.Response.TransportHeader.ResponseDetails.ResponseID.Value;
            // The tracking ID and the result's ResponseId come from the parsed package, while the
            // acknowledgement's ResponseId comes from the transport header.
            string trackingId = package.ExtraPackage.ResponseId;
            string request = "Query/" + requestId + "/request.xml";
            string query = "Query/" + requestId + "/query.xml";
            string response = "Query/" + requestId + "/response.xml";

            bool hasError = payload?.ContainsAnyErrors == true || package.ExtraPackage.Flags.Any(x => x.Weight.IsError());
            StringBuilder errorMessageBuilder = new StringBuilder(TransferUtilities.GetMessage(package.ExtraPackage.Flags));
            // Payload error texts follow the flag text after a line break, one per line.
            if (payload?.ContainsAnyErrors == true)
            {
                if (errorMessageBuilder.Length > 0)
                    errorMessageBuilder.AppendLine();
                foreach (DBFE errorEntry in payload.Fehler)
                {
                    errorMessageBuilder.AppendLine(errorEntry.FE);
                }
            }

            var ack = new EveServerFeedback
            {
                RequestId = requestId,
                ResponseId = responseId,
                RequestBlobId = request,
                ResponseBlobId = response,
                QueryBlobId = query,
                IsAckRequired = true,
                Acknowledgements = new HashSet<EveServerAcknowledgement>(EveServerCommunicationComparer<EveServerAcknowledgement>.Default),
                Success = !hasError,
                ErrorMessage = errorMessageBuilder.ToString(),
                Mandant = _mandant,
                MessageType = EveMeldeDatenVerfahrensKuerzel.EuBP,
                Timestamp = DateTime.UtcNow,
                TransferMethod = EveUebertragungsVerfahren.Extra13,
                TrackingId = trackingId
            };

            var transfers = new List<EveDatenSendung>();
            // A failed package without a known transfer gets an empty transfer list.
            if (transmission != null)
                transfers.Add(transmission);

            var ackRequests = new List<EveServerFeedback> { ack };
            _results.Add(
                new ExtraQueryProcessingResult
                {
                    AckRequests = ackRequests,
                    Flags = package.ExtraPackage.Flags.ToList(),
                    ResponseId = package.ExtraPackage.ResponseId,
                    Transfers = transfers
                });

            return ack;
        }
    }
}
