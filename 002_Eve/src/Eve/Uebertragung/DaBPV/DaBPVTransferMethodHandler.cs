/*
 * Fetches, evaluates and acknowledges DaBPV replies from the DSRV over eXTra 1.5; sending is
 * refused. QueryProcessingResult builds a data request for the DaBPV procedure code. Query sends
 * it and opens the answer's packages with the sender's OSTC certificates. ProcessQueryResult turns
 * each reply package into one feedback flagged for acknowledgement. AcknowledgeProcessingResult
 * later batches those feedbacks into confirmations of receipt and clears the flag on success.
 * Create builds the transport envelope with a fresh request id for each exchange, and the handler
 * keeps no state beyond the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eve.Uebertragung.Extra15;
using Eve.Uebertragung.ExtraSvMeldung;
using Eve.Uebertragung.Simulation;
using ExtraStandard;
using ExtraStandard.Extra15;
using NHibernate;
using Quanedex.Entities;

namespace Eve.Uebertragung.DaBPV
{
	/// <summary>
	/// The DaBPV procedure (the parents' property for the care insurance) with the DSRV over
	/// eXTra 1.5: fetching the replies, evaluating them and acknowledging them. Its addresses are the
	/// settings of App/Oluemp/Extra/DaBPV.
	/// </summary>
	public class DaBPVTransferMethodHandler : ExtraTransferMethodHandler
	{
		/// <summary>
		/// This receiver id goes into every transport header and the procedure argument, and is
		/// reported as the communication server's Betriebsnummer.
		/// </summary>
		public static readonly string ReceiverID = "66667777";
		public static readonly string ReceiverName = "DSRV";
		public static readonly string Profile = "http://www.extra-standard.de/profile/DABPV/1.5";
		/// <summary>
		/// ExtraSvKonfig looks up the query and acknowledge addresses under this app id, and the
		/// simulations receive it too.
		/// </summary>
		internal const string SettingsAppId = "Oluemp/Extra/DaBPV";

		/// <summary>
		/// The capabilities are shared by every instance, and both flags allow several replies to
		/// be fetched and acknowledged in one exchange.
		/// </summary>
		private static readonly ITransferMethodHandlerCapabilities _capabilities = new TransferMethodHandlerCapabilities
		{
			CanReceiveMultipleReponses = true,
			CanAcknowledgeMultipleResponses = true,
		};

		public DaBPVTransferMethodHandler(ISession session)
			: base(session)
		{
		}

		public override ITransferMethodHandlerCapabilities Capabilities => _capabilities;

		public override string KommunikationsserverBetriebsnummer => ReceiverID;

		/// <summary>DaBPV replies are fetched; the requests go out with the payroll's own messages.</summary>
		public override void Send(IReadOnlyCollection<EveDatenSendung> transmissions)
		{
			// Every call fails, so this handler only serves fetching and acknowledging.
			throw new NotSupportedException("DaBPV-Meldungen werden über dieses Verfahren nur abgeholt.");
		}

		public override IReadOnlyCollection<EveServerFeedback> QueryProcessingResult(IReadOnlyCollection<EveDatenSendung> transmissions)
		{
			// The first transmission's Mandant stands for the whole batch, and an empty collection
			// throws from First.
			var mandant = transmissions.First().MeldeDaten.Mandant;
			var query = new DataRequestType
			{
				version = DataRequestTypeVersion.Item3,
				Query = ExtraDataRequestArgumentFactory.Verfahrenskuerzel15(EveMeldeDatenVerfahrensKuerzel.BEA_DaBPV, ReceiverID).ToArray(),
			};
			// The query always goes to the production address (isTest false).
			var result = Query(mandant, query, false);
			// The queried transmissions are handed on so the reply handler can match replies to
			// them.
			result.QueriedTransmissions = transmissions;
			// ToList runs the lazy ProcessQueryResult, so every package is evaluated here. Only
			// the feedbacks are returned; each result's Transfers and Flags are not passed on.
			return ProcessQueryResult(mandant, result).SelectMany(x => x.AckRequests).ToList();
		}

		/// <summary>Asks the server for the replies; the answer's packages are read with the sender's certificates.</summary>
		public DataRequestResult Query(Mandant mandant, DataRequestType request, bool isTest)
		{
			// The serialized request also serves as the query data stored with the exchange.
			var requestInfo = Create(mandant, ExtraDataType.DataRequest, ExtraScenario.RequestWithResponse, request, request.Serialize());
			var responseData = Transfer(mandant.Absender, ExtraSvKonfig.GetUri(SettingsAppId, ExtraSvStep.QueryResponse, isTest), requestInfo.RequestData, new DataRequestSimulation(SettingsAppId));
			var response = responseData.Deserialize<TransportResponseType>();
			// Errors in the transport header throw before any certificate is loaded or anything is
			// saved.
			var errors = response.TransportHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
			if (errors.Count != 0)
				throw new ExtraContentException(errors);

			// Active certificates come first and expired ones after them, so replies encrypted for
			// an older certificate can still be opened.
			var certificates = new OstcCertStore(Session, mandant.Absender).GetCertificates(Quanedex.Common.OSTC.SenderId.FromId(mandant.Absender.Betriebsnummer)).ToList();
			var result = new DataRequestResult(requestInfo, responseData, response, certificates);
			// The exchange is saved only when packages came back. The blob ids in
			// ProcessQueryResult are formed from the same step and request id.
			if (result.Packages.Any())
				TransferUtilities.SaveRequest(Session, ExtraSvStep.QueryResponse, requestInfo.Request.TransportHeader.RequestDetails.RequestID.Value, requestInfo.RequestData, responseData, requestInfo.QueryData);
			return result;
		}

		/// <summary>Each reply package is evaluated by the DaBPV reply handler and gives one feedback to acknowledge.</summary>
		public IEnumerable<ExtraQueryProcessingResult> ProcessQueryResult(Mandant mandant, DataRequestResult queryResult)
		{
			// One reply handler serves every package of this answer.
			var handler = new APRResponseHandler(Session);
			var requestId = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value;
			// The response id may be missing, and the tracking id then stands in as the result's
			// ResponseId.
			var responseId = queryResult.Response.TransportHeader.ResponseDetails?.ResponseID?.Value;
			foreach (var package in queryResult.Packages)
			{
				// The package's own response id becomes the tracking id that the later
				// confirmation of receipt lists.
				var trackingId = package.Package.PackageHeader.ResponseDetails.ResponseID.Value;
				var errors = package.Package.PackageHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
				// A package with header errors is not read as a file. Its error text goes to
				// ProcessError with container name, sender and receiver, so it still yields a
				// feedback to acknowledge.
				var processResult = errors.Count == 0
					? handler.Process(package.File, mandant, queryResult.QueriedTransmissions)
					: handler.ProcessError(TransferUtilities.GetDataContainerName(package.Package), package.Package.PackageHeader.Sender?.SenderID?.Value,
						package.Package.PackageHeader.Receiver?.ReceiverID?.Value, TransferUtilities.GetMessage(errors), mandant, queryResult.QueriedTransmissions);

				// Because of yield, nothing is processed until the caller enumerates, and each new
				// enumeration processes the packages again.
				yield return new ExtraQueryProcessingResult
				{
					AckRequests = new[]
					{
						new EveServerFeedback
						{
							// All feedbacks of one answer share request id, response id and blob
							// ids; only the tracking id tells the packages apart.
							RequestId = requestId,
							ResponseId = responseId,
							Mandant = mandant,
							RequestBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/request.xml",
							ResponseBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/response.xml",
							QueryBlobId = $"{ExtraSvStep.QueryResponse}/{requestId}/query.xml",
							Timestamp = DateTime.UtcNow,
							MessageType = EveMeldeDatenVerfahrensKuerzel.BEA_DaBPV,
							TransferMethod = EveUebertragungsVerfahren.KSV,
							TrackingId = trackingId,
							IsAckRequired = true,
							Success = processResult.Erfolg,
							ErrorMessage = processResult.Fehlermeldungen != null ? string.Join("\n\n", processResult.Fehlermeldungen) : null,
						},
					},
					Transfers = processResult.Versandmeldungen?.ToArray() ?? Array.Empty<EveDatenSendung>(),
					ResponseId = responseId ?? trackingId,
					Flags = package.GetFlags().ToList(),
				};
			}
		}

		public override void AcknowledgeProcessingResult(IReadOnlyCollection<EveServerFeedback> ackRequests)
		{
			// CreateAcknowledgePackages splits the feedbacks with the limits 100 and 100, and each
			// resulting package becomes one confirmation request.
			foreach (var package in TransferUtilities.CreateAcknowledgePackages(ackRequests, 100, 100))
			{
				// The first feedback's Mandant sends the confirmation for the whole package.
				var mandant = package.First().Mandant;
				// Duplicate tracking ids are listed only once in the ResponseID property set.
				var confirmation = new ConfirmationOfReceiptType
				{
					PropertySet = new PropertySetType
					{
						name = ExtraPropertySetName.ResponseID,
						type = XSDPrefixedTypeCodes1.xs_String,
						Value = package.Select(x => x.TrackingId).Distinct().Select(x => new ExtraStandard.Extra15.ValueType { Value = x }).ToArray(),
					},
				};
				var requestInfo = Create(mandant, ExtraDataType.ConfirmationOfReceipt, ExtraScenario.RequestWithAcknowledgement, confirmation, confirmation.Serialize());
				// Confirmations also always go to the production address.
				var responseData = Transfer(mandant.Absender, ExtraSvKonfig.GetUri(SettingsAppId, ExtraSvStep.Acknowledge, false), requestInfo.RequestData, new DataAcknowledgeSimulation(SettingsAppId));
				var response = responseData.Deserialize<TransportResponseType>();
				var errors = response.GetErrors().Select(x => x.AsExtraFlag()).ToList();
				// The exchange is saved before errors are checked, so failed confirmations are
				// stored as well.
				TransferUtilities.SaveRequest(Session, ExtraSvStep.Acknowledge, requestInfo.Request.TransportHeader.RequestDetails.RequestID.Value, requestInfo.RequestData, responseData, requestInfo.QueryData);

				foreach (var ackRequest in package)
				{
					var acknowledge = new EveServerAcknowledgement
					{
						RequestId = requestInfo.Request.TransportHeader.RequestDetails.RequestID.Value,
						ResponseId = response.TransportHeader.ResponseDetails?.ResponseID?.Value,
						Feedbacks = new HashSet<EveServerFeedback> { ackRequest },
						Success = errors.Count == 0,
						ErrorMessage = TransferUtilities.GetMessage(errors),
						Timestamp = DateTime.UtcNow,
					};
					// Only a successful confirmation clears IsAckRequired. A failed one is still
					// recorded, which leaves the feedback pending for a later attempt.
					if (acknowledge.Success)
						ackRequest.IsAckRequired = false;
					ackRequest.Acknowledgements.Add(acknowledge);
					Session.Save(acknowledge);
					Session.SaveOrUpdate(ackRequest);
				}

				// The throw comes after this package's records are saved, and it stops the
				// packages not yet sent.
				if (errors.Count != 0)
					throw new ExtraContentException(errors);
			}
		}

		/// <summary>
		/// Builds the eXTra 1.5 envelope. The sender comes from the Mandant's Absender, the
		/// receiver is fixed, the request id is a new GUID with a local time stamp, and the content
		/// is wrapped as the single body element.
		/// </summary>
		private static DataRequestInfo Create(Mandant mandant, string dataType, string scenario, object content, byte[] queryData)
		{
			var absender = mandant.Absender;
			var request = new TransportRequestType
			{
				version = SupportedVersionsType.Item15,
				profile = Profile,
				TransportHeader = new TransportRequestHeaderType
				{
					Sender = new SenderType { SenderID = new ClassifiableIDType { Value = absender.Betriebsnummer }, Name = new TextType { Value = absender.Name1 } },
					Receiver = new ReceiverType { ReceiverID = new ClassifiableIDType { Value = ReceiverID }, Name = new TextType { Value = ReceiverName } },
					RequestDetails = new RequestDetailsType
					{
						RequestID = new ClassifiableIDType { Value = Guid.NewGuid().ToString() },
						TimeStamp = DateTime.Now,
						TimeStampSpecified = true,
						Application = new ApplicationType { Product = new TextType { Value = ExtraSvKonfig.Product }, Manufacturer = ExtraSvKonfig.Manufacturer },
						DataType = dataType,
						Scenario = scenario,
					},
				},
				TransportBody = new TransportRequestBodyType
				{
					Items = new object[] { new DataType1 { Item = new ElementSequenceType { Any = new[] { content } } } },
				},
			};
			// The request is returned with its serialized bytes, so the same bytes are sent and
			// saved.
			return new DataRequestInfo(mandant, request, request.Serialize(), queryData);
		}
	}

	/// <summary>The DaBPV replies of the pension insurance.</summary>
	public class DaBPVTransferMethodHandlerFactory : ITransferMethodHandlerFactory
	{
		/// <summary>
		/// KSV and Dsrv are claimed here and by the DSRV factory; CanProcess narrows this factory
		/// to DaBPV messages.
		/// </summary>
		public bool CanHandle(EveUebertragungsVerfahren method) => method == EveUebertragungsVerfahren.KSV || method == EveUebertragungsVerfahren.Dsrv;

		public bool CanProcess(EveMeldeDatenVerfahrensKuerzel messageType) => messageType == EveMeldeDatenVerfahrensKuerzel.BEA_DaBPV;

		public ITransferMethodHandler CreateHandler(EveMain app, ISession session) => new DaBPVTransferMethodHandler(session);
	}
}
