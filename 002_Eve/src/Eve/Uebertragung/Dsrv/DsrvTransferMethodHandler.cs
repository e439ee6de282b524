/*
 * Sends report data over a transport protocol, queries the processing results and acknowledges
 * them. Subclasses supply the request bytes, the endpoint URIs and the builders for data and
 * acknowledge requests. Send builds one request from transmissions of a single Mandant, validates
 * and transfers it, and records the returned request ID and status on each transmission. It then
 * either throws on errors or marks the transmissions as in progress. QueryProcessingResult runs
 * the private Query, which transfers, checks errors, loads certificates and saves packages, and it
 * returns the acknowledgement requests that AcknowledgeProcessingResult later sends in packages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Common;
using Quanedex.Common.OSTC;
using Quanedex.Entities;
using Eve.Uebertragung.Dsrv.Messages;
using Eve.Uebertragung.Extra14;
using Eve.Uebertragung.ExtraSvMeldung;
using Eve.Uebertragung.Simulation;
using ExtraStandard;
using ExtraStandard.DrvKomServer.Extra14;
using ExtraStandard.DrvKomServer.Validation.Extra14;
using ExtraStandard.Extra14;
using ExtraStandard.Validation;
using NHibernate;
using ExtraUtilities = ExtraStandard.ExtraUtilities;

namespace Eve.Uebertragung.Dsrv
{
    public abstract class DsrvTransferMethodHandler : TransferMethodHandler
    {
        private static readonly string SettingsAppId = "Oluemp/Extra/Dsrv";

        /// <summary>
        /// One shared instance for all handlers: sending and receiving handle a single transmission
        /// at a time, acknowledgements may batch several responses, and test and live data may
        /// never be mixed.
        /// </summary>
        private static readonly ITransferMethodHandlerCapabilities _capabilities = new TransferMethodHandlerCapabilities
        {
            CanSendMultipleTransmissions = false,
            CanSendMixedTestAndLiveData = false,
            
            CanReceiveMultipleReponses = false,
            CanReceiveMixedTestAndLiveData = false,
            
            CanAcknowledgeMultipleResponses = true,
            CanAcknowledgeMixedTestAndLiveData = false,
        };

        public static readonly string ReceiverID = "66667777";
        
        /// <summary>
        /// Passed to the data request builder in QueryProcessingResult as its filter flag.
        /// </summary>
        protected abstract bool ShouldQueryFilterByResponseId { get; }

        protected abstract byte[] CreateRequestData(IReadOnlyCollection<TransmissionInfo> transmissionInfos);
        protected abstract Uri GetDsrvUri(ExtraSvStep step, bool isTest);
        protected abstract DsrvMessageDataRequest CreateDataRequest();
        protected abstract DsrvMessageDataAcknowledge CreateDataAcknowledge();

        public DsrvTransferMethodHandler(ISession session)
            : base(session)
        {
        }

        /// <summary>
        /// Returns true when every TestMerker is true and false when none is true, and throws when
        /// they are mixed; a null TestMerker counts as live. Example: markers {true, null} make
        /// allTest false, and the second All is also false, so it throws. An empty collection
        /// returns true.
        /// </summary>
        private bool IsTest(IEnumerable<TransmissionInfo> transmissionInfos)
        {
            bool allTest = transmissionInfos.All(x => x.Transmission.MeldeDaten.TestMerker == true);
            if (!allTest)
            {
                if (!transmissionInfos.All(x => x.Transmission.MeldeDaten.TestMerker != true))
                {
                    throw new InvalidOperationException(
                        "Alle Übertragungen müssen entweder Test- oder Echt-Sendungen sein. Ein vermischen ist nicht möglich!");
                }
            }

            return allTest;
        }

        public override void Send(IReadOnlyCollection<EveDatenSendung> transmissions)
        {
            var transmissionInfos = transmissions
                .Select(transmission => new
                    {
                        transmission,
                        file = TransferUtilities.GetFile(transmission)
                    })
                .Select(x => new TransmissionInfo(x.transmission, x.file))
                .ToList();

            // An empty list passes this check, but the First call below then throws.
            if (transmissionInfos.Select(x => x.Mandant).Distinct().Count() > 1)
            {
                throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");
            }

            var requestData = CreateRequestData(transmissionInfos);
            var mandant = transmissionInfos.Select(x => x.Mandant).First();

            // Validates the request as an outgoing request message before any network call is
            // made.
            new DrvExtraValidator(ExtraMessageType.Request, ExtraTransportDirection.Send, false).Validate(requestData);

            // IsTest is evaluated here, so a mixed test and live batch throws after the request is
            // built but before it is transferred.
            var responseData = Transfer(
                mandant.Absender,
                GetDsrvUri(ExtraSvStep.SendMessage, IsTest(transmissionInfos)),
                requestData,
                new DataSupplySimulation(SettingsAppId));

            var xmlTransportResponseType = ExtraUtilities.Deserialize<TransportResponseType>(responseData);
            string requestID = xmlTransportResponseType.TransportHeader.RequestDetails.RequestID.Value;

            // Each transmission gets the Requested step, and the data supply values are filled in
            // only when SetStatus reports success.
            foreach (var transmissionInfo in transmissionInfos)
            {
                var helper = new ExtraInformationHelper(Session, transmissionInfo.Transmission);
                var initOk = helper.SetStatus(EveExtraInformationStep.Requested, xmlTransportResponseType);
                if (initOk)
                {
                    helper.FillValuesForDataSupply(xmlTransportResponseType);
                }
            }

            // Errors from the response block the transfer. When there are none, a report whose
            // highest weight is Error also blocks it and contributes its report flags. A missing
            // ResponseDetails or Report does not block.
            var errors = ExtraStandard.Extra14.ExtraUtilities.GetErrors(xmlTransportResponseType).Select(x => x.AsExtraFlag()).ToList();
            bool allowTransfer = errors.Count == 0;

            if (allowTransfer)
            {
                if (xmlTransportResponseType.TransportHeader.ResponseDetails?.Report?.highestWeight == ExtraFlagWeight.Error)
                {
                    allowTransfer = false;
                    errors.AddRange(ExtraStandard.Extra14.ExtraUtilities.GetReportFlags(xmlTransportResponseType).Select(x => x.AsExtraFlag()));
                }
            }

            // A transfer record is written for every transmission even when it is blocked, before
            // the exception below is thrown, so failed attempts are stored as well.
            foreach (var transmission in transmissionInfos.Select(x => x.Transmission))
            {
                AddTransfer(ExtraSvStep.SendMessage, requestID, transmission, requestData, responseData, allowTransfer, EveUebertragungsArt.Sendung, allowTransfer);
            }

            if (!allowTransfer)
            {
                throw new ExtraContentException(errors);
            }

            // Reached only when no errors were found.
            foreach (var transmission in transmissionInfos.Select(x => x.Transmission))
            {
                transmission.VersandStatus = EveVersandStatus.InBearbeitung;
            }
        }

        /// <summary>
        /// Takes the same single-Mandant and non-empty preconditions as Send. The query result
        /// carries the full input collection into ProcessQueryResult, and the acknowledgement
        /// requests of all processed results are flattened into one list.
        /// </summary>
        public override IReadOnlyCollection<EveServerFeedback> QueryProcessingResult(IReadOnlyCollection<EveDatenSendung> transmissions)
        {
            var transmissionInfos = transmissions
                .Select(transmission  => new
                {
                    transmission,
                    file = TransferUtilities.GetFile(transmission)
                })
                .Select(x => new TransmissionInfo(x.transmission, x.file))
                .ToList();

            if (transmissionInfos.Select(x => x.Mandant).Distinct().Count() > 1)
            {
                throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");
            }

            var mandant = transmissionInfos.First().Mandant;

            var request = CreateDataRequest()
                .Create(transmissionInfos, ShouldQueryFilterByResponseId);

            var result = Query(request);
            result.QueriedTransmissions = transmissions;

            var processingResult = ProcessQueryResult(mandant, result);

            return processingResult
                .SelectMany(x => x.AckRequests)
                .ToList();
        }

        public override void AcknowledgeProcessingResult(IReadOnlyCollection<EveServerFeedback> ackRequests)
        {
            // Splits the requests into packages, and each package is sent as its own request; the
            // Mandant and sender come from the package's first element.
            var packages = TransferUtilities.CreateAcknowledgePackages(ackRequests, 100, 100);

            foreach (var package in packages)
            {
                var mandant = package.First().Mandant;

                var request = CreateDataAcknowledge().Create(package);
                var requestData = request.RequestData;

                // The test flag comes from the configuration and not from the transmissions' own
                // test markers.
                var responseData = Transfer(
                    mandant.Absender,
                    GetDsrvUri(ExtraSvStep.Acknowledge, DConfiguration.SysSendExtraTestMessage),
                    requestData,
                    new DataAcknowledgeSimulation(SettingsAppId));

                var xmlTransportResponseType = ExtraUtilities.Deserialize<TransportResponseType>(responseData);

                var errors = ExtraStandard.Extra14.ExtraUtilities.GetErrors(xmlTransportResponseType).Select(x => x.AsExtraFlag()).ToList();

                var result = new DataRequestResult(request, responseData, xmlTransportResponseType);

                // Saved before the error check so a rejected acknowledgement is stored. The throw
                // stops the remaining packages, while packages that were already sent stay sent.
                SaveAcknowledgeInfo(package, result, errors);

                if (errors.Count != 0)
                {
                    throw new ExtraContentException(errors);
                }
            }
        }

        public override ITransferMethodHandlerCapabilities Capabilities => _capabilities;

        public override string KommunikationsserverBetriebsnummer => ReceiverID;

        /// <summary>
        /// Unlike Send, only the transport header is checked for errors and report flags. Any error
        /// throws before certificates are loaded or anything is saved.
        /// </summary>
        private DataRequestResult Query(DataRequestInfo requestInfo)
        {
            var requestData = requestInfo.RequestData;
            var absender = requestInfo.Mandant.Absender;

            var responseData = Transfer(
                absender,
                GetDsrvUri(ExtraSvStep.QueryResponse, DConfiguration.SysSendExtraTestMessage),
                requestData,
                new DataRequestSimulation(SettingsAppId));

            var xmlTransportResponseType = ExtraUtilities.Deserialize<TransportResponseType>(responseData);

            var errors = ExtraStandard.Extra14.ExtraUtilities
                .GetErrors(xmlTransportResponseType.TransportHeader)
                .Select(x => x.AsExtraFlag())
                .ToList();

            if (errors.Count == 0)
            {
                if (xmlTransportResponseType.TransportHeader.ResponseDetails?.Report?.highestWeight == ExtraFlagWeight.Error)
                {
                    errors.AddRange(ExtraStandard.Extra14.ExtraUtilities
                        .GetReportFlags(xmlTransportResponseType.TransportHeader)
                        .Select(x => x.AsExtraFlag()));
                }
            }

            if (errors.Count != 0)
            {
                throw new ExtraContentException(errors);
            }

            // Certificates for the sender's Betriebsnummer are passed to DataRequestResult along
            // with the response.
            var certs = new OstcCertStore(Session, absender).GetCertificates(SenderId.FromId(absender.Betriebsnummer)).ToList();

            var result = new DataRequestResult(requestInfo, responseData, xmlTransportResponseType, certs);
            // Request info is saved only when the response carries at least one package.
            if (result.Packages != null && result.Packages.Any())
            {
                SaveRequestInfo(result, false);
            }

            return result;
        }

        public override DataRequestResult Query(Mandant mandant, DataRequestType request)
        {
            var requestInfo = CreateDataRequest().Create(mandant, request);
            return Query(requestInfo);
        }

        public override DataRequestResult Query(Mandant mandant, ListOfDataRequestType requests)
        {
            throw new NotSupportedException("Die DSRV unterstützt keine mehrere Abfragen in einem Request.");
        }

        /// <summary>
        /// Wraps the base transfer: the response is first tried as an XML error document. If
        /// deserialization throws for any reason, the response counts as normal and is returned
        /// unchanged. If it succeeds, the error's flags are raised as an ExtraProtocolException.
        /// </summary>
        protected override byte[] Transfer(AbsenderOnlineversand absender, Uri url, byte[] request, ITransferSimulation simulation)
        {
            var responseData = base.Transfer(absender, url, request, simulation);

            var xmlErrorSerializer = ExtraUtilities.GetSerializer<XmlErrorType>();

            using (var ms = new System.IO.MemoryStream(responseData))
            {
                XmlErrorType xmlError;
                try
                {
                    xmlError = (XmlErrorType)xmlErrorSerializer.Deserialize(ms);
                }
                catch
                {
                    return responseData;
                }

                throw new ExtraProtocolException(xmlError.Flag.Select(x => x.AsExtraFlag()).ToList());
            }
        }
    }
}
