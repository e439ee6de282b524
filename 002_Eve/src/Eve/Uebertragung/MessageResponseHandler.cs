/*
 * Matches DEÜV reply files to the transmissions they answer and records the outcome on each. Both
 * public Process overloads feed every file through the private Process. That method reads the
 * reply if needed, picks candidate transmissions and keeps those whose stored file matches the
 * reply. It then sets their status and protocol entry, saves them in the session and raises
 * AddTransfer. Everything collected goes into one Result; the package overload also attaches, for
 * every package, a feedback that must be acknowledged, whether or not a transmission matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eve.Crypt;
using Eve.DB;
using Eve.MeldeDaten;
using NHibernate;
using NHibernate.Linq;
using ExtraStandard.Extra14;
using Quanedex.Entities;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Handles DEÜV replies that answer a sent message file: each reply is matched to the transmissions
    /// it answers (the reply comes from the transmission's receiver and carries its file number, see
    /// <see cref="EveFileInfo.MatchesResponse"/>). A matched transmission gets the status Response, or
    /// ResponseWithWarnings when the reply reports errors (DBFE), and a protocol entry with the errors.
    /// Without given transmissions, the Mandant's transmissions to the reply's sender are searched.
    /// </summary>
    public class MessageResponseHandler
    {
        /// <summary>
        /// The statuses under which a stored transmission is still taken as a candidate when no
        /// transmissions were given to the constructor.
        /// </summary>
        private static readonly EveVersandStatus[] Offen =
        {
            EveVersandStatus.Sent, EveVersandStatus.Sended, EveVersandStatus.Versendet, EveVersandStatus.Final1, EveVersandStatus.InBearbeitung,
        };

        private readonly ISession _session;
        private readonly IReadOnlyCollection<X509Certificate2> _certificates;
        private readonly IReadOnlyCollection<EveDatenSendung> _transmissions;

        public MessageResponseHandler(ISession session, IEnumerable<X509Certificate2> certificates, IReadOnlyCollection<EveDatenSendung> transmissions = null)
        {
            _session = session;
            // The certificates are materialized once here and used only to decrypt replies that
            // are not plain text.
            _certificates = certificates.ToList();
            _transmissions = transmissions;
        }

        /// <summary>Raised for each transmission a reply was matched to.</summary>
        public event EventHandler<TransferEventArgs> AddTransfer;

        public Result Process(Mandant mandant, IEnumerable<EveFileInfo> files)
        {
            var result = new Result();
            foreach (var file in files)
            {
                // A reply that matches nothing yields null, is left out of Results and sets
                // SaveToBlob instead.
                var processed = Process(mandant, file, result);
                if (processed != null)
                    result.Results.Add(processed);
            }

            return result;
        }

        /// <summary>
        /// As above for the reply packages of an eXTra 1.4 data request; each package also gets its
        /// open feedback, which the caller stores and acknowledges at the server.
        /// </summary>
        public Result Process(Mandant mandant, IReadOnlyCollection<Extra14.ExtraMessagePackage> packages)
        {
            var result = new Result();
            foreach (var package in packages)
            {
                var request = new Extra14.ExtraRequestLogInfo(package.Result, "Query");
                // ResponseId comes from the transport header, while TrackingId below comes from
                // the package header's response details.
                var responseId = package.Result.Response.TransportHeader.ResponseDetails.ResponseID.Value;
                var errors = package.Package.PackageHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
                var processed = Process(mandant, package.File, result);
                // A result with its feedback is added for every package, even when nothing
                // matched, in which case Transfers is empty. Success is true only when the package
                // header reports no errors.
                result.Results.Add(new ExtraQueryProcessingResult
                {
                    AckRequests = new[]
                    {
                        new EveServerFeedback
                        {
                            RequestId = request.RequestId,
                            ResponseId = responseId,
                            Mandant = mandant,
                            RequestBlobId = request.BlobNameRequest,
                            ResponseBlobId = request.BlobNameResponse,
                            QueryBlobId = request.BlobNameQuery,
                            Acknowledgements = new HashSet<EveServerAcknowledgement>(EveServerCommunicationComparer<EveServerAcknowledgement>.Default),
                            Timestamp = request.RequestTimestampUtc,
                            MessageType = package.GetVerfahren(),
                            TrackingId = package.Package.PackageHeader.ResponseDetails.ResponseID.Value,
                            IsAckRequired = true,
                            Success = errors.Count == 0,
                            ErrorMessage = TransferUtilities.GetMessage(errors),
                        }
                    },
                    Transfers = processed?.Transfers ?? Array.Empty<EveDatenSendung>(),
                    ResponseId = responseId,
                    Flags = package.GetFlags().ToList(),
                });
            }

            return result;
        }

        private ExtraQueryProcessingResult Process(Mandant mandant, EveFileInfo file, Result result)
        {
            // Files already parsed as message files are used as they are; other files are read
            // first.
            var reply = file as MessageInfo ?? Read(file);
            var matched = Candidates(mandant, reply).Where(x => Matches(x, reply)).ToList();
            if (matched.Count == 0)
            {
                result.SaveToBlob = true;
                return null;
            }

            // Collects the FE values of error entries over all records of the reply. Two such
            // entries make each matched transmission ResponseWithWarnings, with both values joined
            // by a newline as the response; none gives Response and "OK".
            var errors = reply.Message.Datensaetze.SelectMany(x => x.DBFE).Where(x => x.IsError()).Select(x => x.FE).ToList();
            foreach (var transmission in matched)
            {
                transmission.VersandStatus = errors.Count == 0 ? EveVersandStatus.Response : EveVersandStatus.ResponseWithWarnings;
                transmission.ProtocolEntry = transmission.CreateProtocolEntry("Rückmeldung", reply.Verfahren.ToString(), transmission.Annahmestelle, mandant);
                transmission.ProtocolEntry.Response = errors.Count == 0 ? "OK" : string.Join("\n", errors);
                transmission.ProtocolEntry.IsError = errors.Count != 0;
                // The new protocol entry is saved before the transmission that refers to it is
                // updated.
                _session.Save(transmission.ProtocolEntry);
                _session.Update(transmission);
                // The indexer overwrites, so a transmission matched by a later reply in the same
                // run maps to that later reply.
                result.TransmissionsToFiles[transmission] = reply;
                AddTransfer?.Invoke(this, new TransferEventArgs(transmission, errors.Count == 0, true));
            }

            return new ExtraQueryProcessingResult
            {
                Transfers = matched,
                ResponseId = reply.Dateiname.TransferName,
            };
        }

        private MessageInfo Read(EveFileInfo file)
        {
            // Data whose text starts with "VOSZ" is taken as an unencrypted message file; anything
            // else is decrypted with the certificates.
            var data = EveConvert.GetStringFromByteArray(file.Data).StartsWith("VOSZ") ? file.Data : CryptSv.DecryptMessage(file.Data, _certificates);
            return MessageInfo.Create(data, file.Dateiname.OriginalName, file.Verfahren);
        }

        private IEnumerable<EveDatenSendung> Candidates(Mandant mandant, MessageInfo reply)
        {
            // Given transmissions are used as they are, without the Mandant or status filter
            // below.
            if (_transmissions != null)
                return _transmissions;

            // A reply comes back from the office that received the file, so its sender number is
            // compared with the stored receiver number.
            var sender = reply.AbsenderBetriebsnummer;
            return _session.Query<EveDatenSendung>()
                .Where(x => x.MeldeDaten.Mandant.Id == mandant.Id && x.MeldeDaten.EmpfaengerBN == sender && Offen.Contains(x.VersandStatus))
                .ToList();
        }

        private static bool Matches(EveDatenSendung transmission, MessageInfo reply)
        {
            var meldeDaten = transmission.MeldeDaten;
            // A transmission without MeldeDaten or without stored data can never match.
            if (meldeDaten?.Daten == null)
                return false;

            return EveFileInfo.FromBytes(meldeDaten.Daten, meldeDaten.DateiName).MatchesResponse(reply);
        }

        public class Result
        {
            /// <summary>
            /// Internal, so only this assembly adds to it; outside callers read it through
            /// QueryProcessingResults.
            /// </summary>
            internal List<ExtraQueryProcessingResult> Results { get; } = new List<ExtraQueryProcessingResult>();

            /// <summary>Whether the exchange should be archived: a reply matched no transmission.</summary>
            public bool SaveToBlob { get; internal set; }

            public IDictionary<EveDatenSendung, EveFileInfo> TransmissionsToFiles { get; } = new Dictionary<EveDatenSendung, EveFileInfo>();

            public IEnumerable<ExtraQueryProcessingResult> QueryProcessingResults => Results;
        }

        public class TransferEventArgs : EventArgs
        {
            public TransferEventArgs(EveDatenSendung transmission, bool isSuccess, bool isTransferStepFinished)
            {
                Transmission = transmission;
                IsSuccess = isSuccess;
                IsTransferStepFinished = isTransferStepFinished;
            }

            public EveDatenSendung Transmission { get; }
            public bool IsSuccess { get; }
            public bool IsTransferStepFinished { get; }
        }
    }
}
