/*
 * Sends eXTra transport requests to the GKV communication server, queries processing results and
 * acknowledges them, always for one Mandant per call. Send builds one request with one package per
 * transmission, validates and transfers it, then matches response packages back to transmissions
 * by package RequestID, records a transfer per package and throws once at the end if any errors
 * were collected. QueryProcessingResult builds data requests, sends each through the private Query
 * and turns the answers into feedback entries, which AcknowledgeProcessingResult later sends in
 * batches. The constructor registers per-procedure processors that turn received packages into
 * feedback entries and import the contained data.
 */
using Quanedex.Common.OSTC;
using Quanedex.Entities;
using Eve.DB;
using Eve.MeldeDaten;
using Eve.Uebertragung.Extra14;
using Eve.Uebertragung.ExtraSvMeldung;
using Eve.Uebertragung.Gkv.Messages;
using Eve.Uebertragung.Simulation;
using ExtraStandard;
using ExtraStandard.Extra14;
using ExtraStandard.GkvKomServer.Validation.Extra14;
using NHibernate;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eve.Uebertragung.Gkv
{
  public class GkvTransferMethodHandler : TransferMethodHandler
  {

    /// <summary>
    /// Shared by every instance: one call may send several transmissions and mix test and live
    /// data, and acknowledgements may be batched, but receiving is flagged as not supporting
    /// multiple responses.
    /// </summary>
    private static readonly ITransferMethodHandlerCapabilities _capabilities = new TransferMethodHandlerCapabilities
    {
      CanSendMultipleTransmissions = true,
      CanSendMixedTestAndLiveData = true,
      CanReceiveMultipleReponses = false,
      CanReceiveMixedTestAndLiveData = true,
      CanAcknowledgeMultipleResponses = true,
      CanAcknowledgeMixedTestAndLiveData = true
    };

    public static readonly string ReceiverID = "19878051";
    public static readonly string ReceiverName = "Kommunikationsserver";
    internal static readonly string SettingsAppId = "Oluemp/Extra";

    public GkvTransferMethodHandler(ISession session)
      : base(session)
    {
      // Dictionary Add throws on a duplicate key, so each procedure code can be registered only
      // once; DEAW and DEAP share one processor.
      MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.DSAG, ProcessSAG);
      MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.DSEK, ProcessAAK);
      MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.MAST, ProcessA1S);
      MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.PAST, ProcessA1A);
      MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.DEAW, ProcessEau);
      MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.DEAP, ProcessEau);

      MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.DBNA, ProcessDefault);
      // The TARV and RVTA processors exist only when this configuration flag is set at
      // construction time; otherwise this handler registers nothing for those codes.
      if (Quanedex.Common.DConfiguration.SysSendExtraTestMessage)
      {
        MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.TARV, ProcessRVA);
        MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.RVTA, ProcessARV);
      }
    }

    public override void Send(IReadOnlyCollection<EveDatenSendung> transmissions)
    {
      // The receiver name comes from the file lookup and falls back to the transmission's
      // EmpfaengerName when that lookup returns null.
      var transmissionInfos = transmissions
        .Select(transmission => new { transmission, file = TransferUtilities.GetFile(transmission) })
        .Select(a => new
        {
          a.transmission,
          a.file,
          receiverName = TransferUtilities.GetReceiverName(a.file, Session) ?? a.transmission.MeldeDaten.EmpfaengerName
        })
        .Select(a => new TransmissionInfo(a.transmission, a.file, a.receiverName))
        .ToList();

      // The whole request goes out under one sender identity, so transmissions of different
      // Mandanten cannot be combined. An empty collection passes this check (zero distinct values)
      // but then fails at First below.
      if(transmissionInfos.Select(x => x.Mandant).Distinct().Count() > 1)
      {
        throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");
      }

      var requestUri = ExtraSvKonfig.GetUriGkv(ExtraSvStep.SendMessage);
      var mandant = transmissionInfos.Select(x => x.Mandant).First();

      var request = CreateTransportRequest(transmissionInfos);

      // Request packages are paired with transmissions by position, so this relies on the created
      // request listing its packages in the same order as transmissionInfos.
      var pkgs = request.TransportBody.Items
        .OfType<PackageRequestType>()
        .Select((pkg, index) => Tuple.Create(pkg, transmissionInfos[index].Transmission))
        .ToList();

      foreach(var packageAndTransmission in pkgs)
      {
        // Each package gets its own helper bound to its transmission, so per-transmission extra
        // information is written into the shared request before it is serialized.
        var extraInformationHelper = new ExtraInformationHelper(Session, packageAndTransmission.Item2);
        extraInformationHelper.FillValuesForDataSupply(request, packageAndTransmission.Item1);
      }

      // The request is serialized once; these same bytes are validated, transferred and stored
      // with every AddTransfer call below.
      var data = request.Serialize();
      new GkvExtraValidator(ExtraStandard.Validation.ExtraMessageType.Request, ExtraStandard.Validation.ExtraTransportDirection.Null, false)
          .Validate(data);
      var responseData = Transfer(mandant.Absender, requestUri, data, new DataSupplySimulation(SettingsAppId));
      var response = responseData.Deserialize<TransportResponseType>();

      var requestId = request.TransportHeader.RequestDetails.RequestID.Value;
      var continuingErrors = new List<ExtraFlag>();

      // Without response items no transfer is recorded and no status changes; only the
      // transport-level flags further down are checked.
      if(response?.TransportBody?.Items != null)
      {
        var packages = response.TransportBody.Items.OfType<PackageResponseType>().ToList();
        // Loops over the request package count, so the response must hold at least one
        // PackageResponseType per request package or the indexer throws.
        foreach(var i in Enumerable.Range(0, pkgs.Count))
        {
          var responsePackage = packages[i];

          // The actual pairing uses the package RequestID, not the position; Single throws if no
          // request package or more than one carries that ID.
          var all = pkgs.Single(x => x.Item1.PackageHeader.RequestDetails.RequestID.Value == responsePackage.PackageHeader.RequestDetails.RequestID.Value);
          var transmission = all.Item2;
          var @package = all.Item1;

          var extraInformationHelper = new ExtraInformationHelper(Session, transmission);
          // Response values are copied into the extra information only when SetStatus reports
          // true.
          if(extraInformationHelper.SetStatus(EveExtraInformationStep.Submitted, response, responsePackage))
          {
            extraInformationHelper.FillValuesForDataSupply(response);
          }

          // Only flags that IsError accepts count, so warnings neither fail the package nor reach
          // the exception.
          var localPkgContinuingErrors = responsePackage.PackageHeader
            .GetFlags()
            .Where(ExtraStandard.Extra14.ExtraUtilities.IsError)
            .Select(x => x.AsExtraFlag())
            .ToList();

          continuingErrors.AddRange(localPkgContinuingErrors);

          var success = localPkgContinuingErrors.Count == 0;
          // Combines both levels, e.g. request ID "R1" and package ID "P3" give "R1/P3".
          var trackingId = $"{requestId}/{@package.PackageHeader.RequestDetails.RequestID.Value}";
          AddTransfer(ExtraSvStep.SendMessage, trackingId, transmission, data, responseData, success, EveUebertragungsArt.Versand, success);
          // Failed packages keep their previous VersandStatus; the transfer is still recorded with
          // success false.
          if(success)
            transmission.VersandStatus = EveVersandStatus.Final1;
        }
      }

      // Transport-level errors are added after all package errors and apply to the whole request.
      var transportErrors = response?.TransportHeader?.ResponseDetails?.Report?.Flag;
      if(transportErrors != null)
      {
        continuingErrors.AddRange(transportErrors.Where(ExtraStandard.Extra14.ExtraUtilities.IsError).Select(x => x.AsExtraFlag()));
      }

      // Thrown only after every package was recorded, so successful packages stay marked Final1
      // even when another package or the transport failed.
      if(continuingErrors.Count != 0)
      {
        throw new ExtraContentException(continuingErrors);
      }
    }

    public override IReadOnlyCollection<EveServerFeedback> QueryProcessingResult(IReadOnlyCollection<EveDatenSendung> transmissions)
    {
      // No receiver name is looked up here because querying needs only the transmission and its
      // file.
      var transmissionInfos = transmissions
        .Select(transmission => new { transmission, file = TransferUtilities.GetFile(transmission) })
        .Select(a => new TransmissionInfo(a.transmission, a.file, null))
        .ToList();

      if(transmissionInfos.Select(x => x.Mandant).Distinct().Count() > 1)
        throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");

      // Like Send, this throws on an empty input collection.
      var mandant = transmissionInfos.First().Mandant;

      var ackRequests = new List<EveServerFeedback>();
      // Create may split the transmissions into several data requests; each is queried and
      // processed on its own.
      var messageCheck = new GkvMessageDataRequest(this);
      var requests = messageCheck.Create(transmissionInfos);

      foreach(var requestInfo in requests)
      {
        var response = Query(requestInfo);
        // Every response is given the complete input set, not just the transmissions its request
        // covered.
        response.QueriedTransmissions = transmissions;

        var queryResults = ProcessQueryResult(mandant, response);
        ackRequests.AddRange(queryResults.SelectMany(x => x.AckRequests));
      }

      return ackRequests;
    }

    /// <summary>
    /// Each batch is a separate request, so an exception in one batch leaves earlier batches
    /// already acknowledged and later ones unsent.
    /// </summary>
    public override void AcknowledgeProcessingResult(IReadOnlyCollection<EveServerFeedback> ackRequests)
    {
      var responseUri = ExtraSvKonfig.GetUriGkv(ExtraSvStep.Acknowledge);

      // The feedback entries are split into batches, each sent as its own acknowledge request.
      var packages = TransferUtilities.CreateAcknowledgePackages(ackRequests, 100, 100);

      foreach(var package in packages)
      {
        // The sender identity for the batch is taken from its first feedback entry.
        var mandant = package.First().Mandant;

        var messageCheck = new GkvMessageDataAcknowledge(this);
        var requestInfo = messageCheck.Create(package);
        var requestData = requestInfo.RequestData;

        var responseData = Transfer(mandant.Absender, responseUri, requestData, new DataAcknowledgeSimulation(SettingsAppId));

        var response = responseData.Deserialize<TransportResponseType>();
        var continuingErrors = response.GetErrors().Select(x => x.AsExtraFlag()).ToList();

        var queryResult = new DataRequestResult(requestInfo, responseData, response);

        // Acknowledge info is saved before the error check, so a rejected batch is still stored
        // with its error flags.
        SaveAcknowledgeInfo(package, queryResult, continuingErrors);

        if(continuingErrors.Count != 0)
        {
          throw new ExtraContentException(continuingErrors);
        }
      }
    }

    public override ITransferMethodHandlerCapabilities Capabilities => _capabilities;

    /// <summary>
    /// Repeats the literal of ReceiverID instead of referencing it, so the two values change
    /// independently.
    /// </summary>
    public override string KommunikationsserverBetriebsnummer => "19878051";

    private TransportRequestType CreateTransportRequest(IEnumerable<TransmissionInfo> transmissionInfos)
    {
      var messageCreator = new GkvMessageDataSupply(this);
      return messageCreator.Create(transmissionInfos);
    }

    /// <summary>
    /// Shared by both public Query overloads and by QueryProcessingResult; transport-header errors
    /// throw here before anything is saved.
    /// </summary>
    private DataRequestResult Query(DataRequestInfo requestInfo)
    {
      var requestUri = ExtraSvKonfig.GetUriGkv(ExtraSvStep.QueryResponse);
      var receiver = requestInfo.Mandant.Absender;

      var responseData = Transfer(
        receiver,
        requestUri,
        requestInfo.RequestData,
        new DataRequestSimulation(SettingsAppId));

      var response = responseData.Deserialize<TransportResponseType>();
      var continuingErrors = response.TransportHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
      if(continuingErrors.Count != 0)
      {
        throw new ExtraContentException(continuingErrors);
      }

      // The certificates stored for the sender's Betriebsnummer go into the result with the
      // response.
      var ostcCerts = new OstcCertStore(Session, receiver).GetCertificates(SenderId.FromId(receiver.Betriebsnummer)).ToList();
      var result = new DataRequestResult(requestInfo, responseData, response, ostcCerts);
      // Request info is saved only when the response contains packages, so empty answers leave no
      // stored record.
      if (result.Packages != null && result.Packages.Any())
        SaveRequestInfo(result, false);
      return result;
    }

    /// <summary>
    /// Builds a request for a single data request of this Mandant and sends it through the shared
    /// private Query.
    /// </summary>
    public override DataRequestResult Query(Mandant mandant, DataRequestType request)
    {
      var requestInfo = new GkvMessageDataRequest(this).Create(mandant, request);
      return Query(requestInfo);
    }

    /// <summary>
    /// Same as the single-request overload, but for a list of data requests sent in one call.
    /// </summary>
    public override DataRequestResult Query(Mandant mandant, ListOfDataRequestType requests)
    {
      var requestInfo = new GkvMessageDataRequest(this).Create(mandant, requests);
      return Query(requestInfo);
    }

    /// <summary>
    /// Produces one feedback entry per received package; all entries share the request and response
    /// IDs and blob paths, while TrackingId is the package's own ResponseID.
    /// </summary>
    private IEnumerable<ExtraQueryProcessingResult> ProcessAAK(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
    {
      var timestamp = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.TimeStamp;

      var queryResults = new List<ExtraQueryProcessingResult>();
      string requestId = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value;
      string responseId = queryResult.Response.TransportHeader.ResponseDetails.ResponseID.Value;
      // With request ID "R1" the three blob paths are "{step}/R1/request.xml",
      // "{step}/R1/query.xml" and "{step}/R1/response.xml".
      string requestBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/request.xml";
      string queryBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/query.xml";
      string responseBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/response.xml";

      foreach(var queryResponsePart in packages)
      {
        var trackingId = queryResponsePart.Package.PackageHeader.ResponseDetails.ResponseID.Value;
        var flags = queryResponsePart.Package.PackageHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
        queryResults.Add(new ExtraQueryProcessingResult
        {
          AckRequests = new[]
          {
            new EveServerFeedback
            {
              RequestId = requestId,
              ResponseId = responseId,
              Mandant = mandant,
              RequestBlobId = requestBlobId,
              ResponseBlobId = responseBlobId,
              QueryBlobId = queryBlobId,
              Acknowledgements = new HashSet<EveServerAcknowledgement>(EveServerCommunicationComparer<EveServerAcknowledgement>.Default),
              Timestamp = timestamp.ToUniversalTime(),
              MessageType = EveMeldeDatenVerfahrensKuerzel.SV_MELDUNG,
              TrackingId = trackingId,
              IsAckRequired = true,
              Success = flags.Count == 0,
              ErrorMessage = TransferUtilities.GetMessage(flags)
            }
          },
          Flags = queryResponsePart.GetFlags().ToList(),
          ResponseId = responseId
        });
      }

      var files = packages.Select(x => x.File).ToList();
      // Only files with at least one DSRAV01 or DSRAV02 entry are imported; Cast throws if a
      // package file is not a MessageInfo.
      SvMeldungImport.ImportDsra(mandant, files.Cast<MessageInfo>().Where(x => x.Message.DSRAV01.Count != 0 || x.Message.DSRAV02.Count != 0));

      return queryResults;
    }

    /// <summary>
    /// Builds feedback exactly as ProcessAAK does, but imports DSKK and DBBM data from every file,
    /// since both filters accept all entries.
    /// </summary>
    private IEnumerable<ExtraQueryProcessingResult> ProcessSAG(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
    {
      var timestamp = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.TimeStamp;

      var queryResults = new List<ExtraQueryProcessingResult>();
      string requestId = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value;
      string responseId = queryResult.Response.TransportHeader.ResponseDetails.ResponseID.Value;
      string requestBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/request.xml";
      string queryBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/query.xml";
      string responseBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/response.xml";

      foreach(var queryResponsePart in packages)
      {
        var trackingId = queryResponsePart.Package.PackageHeader.ResponseDetails.ResponseID.Value;
        var flags = queryResponsePart.Package.PackageHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
        queryResults.Add(new ExtraQueryProcessingResult
        {
          AckRequests = new[]
          {
            new EveServerFeedback
            {
              RequestId = requestId,
              ResponseId = responseId,
              Mandant = mandant,
              RequestBlobId = requestBlobId,
              ResponseBlobId = responseBlobId,
              QueryBlobId = queryBlobId,
              Acknowledgements = new HashSet<EveServerAcknowledgement>(EveServerCommunicationComparer<EveServerAcknowledgement>.Default),
              Timestamp = timestamp.ToUniversalTime(),
              MessageType = EveMeldeDatenVerfahrensKuerzel.SV_MELDUNG,
              TrackingId = trackingId,
              IsAckRequired = true,
              Success = flags.Count == 0,
              ErrorMessage = TransferUtilities.GetMessage(flags)
            }
          },
          Flags = queryResponsePart.GetFlags().ToList(),
          ResponseId = responseId
        });
      }

      var files = packages.Select(x => x.File).ToList();
      SvMeldungImport.ImportDskk(Session, mandant, files.Cast<MessageInfo>(), (s, mdd) => true);
      SvMeldungImport.ImportDbbm(Session, mandant, files.Cast<MessageInfo>(), (s, mdd) => true);

      return queryResults;
    }

    /// <summary>
    /// Returns a lazy sequence: packages are processed, and the EAU handler is called, only when
    /// the result is enumerated, and again on each further enumeration.
    /// </summary>
    protected IEnumerable<ExtraQueryProcessingResult> ProcessEau(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
    {
      var responseHandler = new EauResponseHandler(Session);
      return packages
        .Select(package =>
        {
          // These values are recomputed per package although they come from the shared request and
          // response.
          var timestamp = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.TimeStamp;

          string requestId = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value;
          string responseId = queryResult.Response.TransportHeader.ResponseDetails.ResponseID.Value;
          string requestBlobId = $@"{ExtraSvStep.QueryResponse}/{requestId}/request.xml";
          string queryBlobId = $@"{ExtraSvStep.QueryResponse}/{requestId}/query.xml";
          string responseBlobId = $@"{ExtraSvStep.QueryResponse}/{requestId}/response.xml";

          var trackingId = package.Package.PackageHeader.ResponseDetails.ResponseID.Value;
          var flags = package.Package.PackageHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();

          var success = flags.Count == 0;
          var error = TransferUtilities.GetMessage(flags);
          EveDatenSendung[] containedTransferMessages = null;
          // A package without error flags is handed to the EAU handler, whose result can still
          // turn success into false.
          if(success)
          {
            var result = responseHandler.ProcessEau(package.File, mandant);
            success = result.Erfolg;
            // A result without Fehlermeldungen clears the error text to null; multiple messages
            // are joined with blank lines.
            error = result.Fehlermeldungen != null ? string.Join("\n\n", result.Fehlermeldungen) : null;
            containedTransferMessages = result.Versandmeldungen.ToArray();
          }
          else
          {
            // Packages with error flags are reported to the handler with data container name,
            // sender and receiver IDs so the affected messages can be marked failed.
            var result = responseHandler.ProcessEauFileError(TransferUtilities.GetDataContainerName(package.Package), package.Package.PackageHeader.Sender.SenderID.Value, package.Package.PackageHeader.Receiver.ReceiverID.Value, error, mandant);
            if (result.Fehlermeldungen != null)
              error = string.Join("\n\n", result.Fehlermeldungen);
            containedTransferMessages = result.Versandmeldungen.ToArray();
          }

          var processingResult = new ExtraQueryProcessingResult
          {
            AckRequests = new[]
            {
              new EveServerFeedback
              {
                RequestId = requestId,
                ResponseId = responseId,
                Mandant = mandant,
                RequestBlobId = requestBlobId,
                ResponseBlobId = responseBlobId,
                QueryBlobId = queryBlobId,
                Acknowledgements = new HashSet<EveServerAcknowledgement>(EveServerCommunicationComparer<EveServerAcknowledgement>.Default),
                Timestamp = timestamp.ToUniversalTime(),
                MessageType = EveMeldeDatenVerfahrensKuerzel.DEAP,
                TransferMethod = EveUebertragungsVerfahren.COMPANION,
                TrackingId = trackingId,
                IsAckRequired = true,
                Success = success,
                ErrorMessage = error
              }
            },
            Transfers = containedTransferMessages,
            ResponseId = responseId ?? trackingId,
            Flags = package.GetFlags().ToList()
          };

          return processingResult;
        });
    }
  }
}
