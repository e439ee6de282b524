/*
 * Sends message data to the euBP endpoint in the eXTra transport format, queries for processing
 * results and acknowledges them. Send turns transmissions into one supply request, validates and
 * transfers it, then maps every message response back to its transmission through the request
 * mapping filled while the request was built. It records each transfer and marks successful
 * transmissions as sent. QueryProcessingResult builds a data request, runs it through the private
 * Query and hands the result to ProcessQueryResult. ProcessEubp is registered in the constructor
 * as the processor for HinweiseE617 packages. Each request carries data of one Mandant only.
 */
using Quanedex.Common.OSTC;
using Quanedex.Entities;
using Eve.Uebertragung.Extra13;
using Eve.Uebertragung.ExtraSvMeldung;
using Eve.Uebertragung.EuBp.Messages;
using Eve.Uebertragung.Simulation;
using ExtraStandard;
using ExtraStandard.EuBP.Extra13.Validation;
using ExtraStandard.Extra13;
using ExtraStandard.Validation;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eve.Uebertragung.EuBp
{
	public class EuBpTransferMethodHandler : TransferMethodHandler
	{
		public static readonly string ReceiverID = "66667777";

		private static readonly string SettingsAppId = "Oluemp/Extra/euBP";

		/// <summary>
		/// Of all the capabilities, only acknowledging several responses at once is enabled;
		/// sending and receiving are limited to single requests, and test and live data are never
		/// mixed.
		/// </summary>
		private static readonly ITransferMethodHandlerCapabilities _capabilities = new TransferMethodHandlerCapabilities
		{
			CanSendMultipleTransmissions = false,
			CanSendMixedTestAndLiveData = false,
			CanReceiveMultipleReponses = false,
			CanReceiveMixedTestAndLiveData = false,
			CanAcknowledgeMultipleResponses = true,
			CanAcknowledgeMixedTestAndLiveData = false
		};

		public override ITransferMethodHandlerCapabilities Capabilities => _capabilities;

		public override string KommunikationsserverBetriebsnummer => ReceiverID;

		public EuBpTransferMethodHandler(ISession session)
			: base(session)
		{
			// Timeout is one minute for this handler, and the registration ties HinweiseE617
			// packages to ProcessEubp.
			Timeout = TimeSpan.FromMinutes(1.0);
			MessageTypeProcessors.Add(EveMeldeDatenVerfahrensKuerzel.HinweiseE617, ProcessEubp);
		}

		/// <summary>
		/// Returns true when either the test-message setting or the test-data setting is on.
		/// </summary>
		private bool IsTest(IEnumerable<TransmissionInfo> transmissionInfos)
		{
			return Quanedex.Common.DConfiguration.SysSendExtraTestMessage || Quanedex.Common.DConfiguration.SysSendTestData;
		}

		protected Uri GetEuBPUri(ExtraSvStep step, bool isTest)
		{
			return ExtraSvKonfig.GetUriEuBp(step, isTest);
		}

		protected TransportRequestType CreateRequest(IReadOnlyCollection<TransmissionInfo> transmissionInfos, EuBpRequestMapping requestMapping)
		{
			return new EuBpMessageDataSupply(this).Create(transmissionInfos, requestMapping);
		}

		protected EuBpMessageDataRequest CreateDataRequest()
		{
			return new EuBpMessageDataRequest(this);
		}

		protected EuBpMessageDataAcknowledge CreateDataAcknowledge()
		{
			return new EuBpMessageDataAcknowledge(this);
		}

		public override void Send(IReadOnlyCollection<EveDatenSendung> transmissions)
		{
			// Pairs each transmission with its file; each resulting TransmissionInfo also carries
			// the Mandant taken from the transmission's MeldeDaten.
			List<TransmissionInfo> transmissionInfos = transmissions.Select((EveDatenSendung transmission) => new
			{
				transmission = transmission,
				file = TransferUtilities.GetFile(transmission)
			}).Select(a => new TransmissionInfo(a.transmission, a.file)).ToList();
			// A request goes out under one sender, so transmissions of two or more Mandants are
			// rejected before anything is built.
			if (transmissionInfos.Select((TransmissionInfo x) => x.Mandant).Distinct().Count() > 1)
			{
				throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");
			}
			EuBpRequestMapping requestMapping = new EuBpRequestMapping();
			// CreateRequest fills requestMapping with each package and its transmission; the loop
			// below writes the eXTra values of every package into its transmission.
			TransportRequestType request = CreateRequest(transmissionInfos, requestMapping);
			foreach (EuBpRequestMapping.PackageTransmission packageTransmission in requestMapping)
			{
				ExtraInformationHelper extraInformationHelper = new ExtraInformationHelper(Session, packageTransmission.Transmission);
				extraInformationHelper.FillValuesForDataSupply(request, packageTransmission.Package);
			}
			byte[] file = request.Serialize();
			// The check above makes the Mandant the same for all entries. If this line is reached
			// with an empty collection, First throws InvalidOperationException.
			Mandant mandant = transmissionInfos.Select((TransmissionInfo x) => x.Mandant).First();
			// The serialized request is validated before it is transferred.
			new EuBPValidator(ExtraMessageType.SupplyData, ExtraTransportDirection.Request, false).Validate(file);
			byte[] response = Transfer(mandant.Absender, GetEuBPUri(ExtraSvStep.SendMessage, IsTest(transmissionInfos)), file, new DataSupplySimulation(SettingsAppId));
			TransportResponseType transportResponseType = ExtraStandard.ExtraUtilities.Deserialize<TransportResponseType>(response);
			string requestId = transportResponseType.TransportHeader.RequestDetails.RequestID.Value;
			// Transport-level errors abort the send before any message response is handled, so no
			// transfer is recorded for any transmission.
			List<FlagType> list = transportResponseType.TransportHeader.ResponseDetails?.Report?.GetErrors().ToList();
			if (list != null && list.Count > 0)
			{
				throw new ExtraContentException(list.Select((FlagType x) => x.AsExtraFlag()));
			}
			List<ExtraFlag> list2 = new List<ExtraFlag>();
			foreach (MessageResponseType item in transportResponseType.TransportBody.Items.OfType<MessageResponseType>().ToList())
			{
				ExtraResponseMessage extraResponseMessage = new ExtraResponseMessage(item);
				// Each message response carries the request ID of its package; an ID missing from
				// requestMapping cannot be tied to a transmission.
				if (!requestMapping.TryGetTransmission(item.MessageHeader.RequestDetails.RequestID.Value, out var value))
				{
					throw new TransferException("Die Antwort war ungültig, da eine unbekannte Request-ID empfangen wurde");
				}
				ExtraInformationHelper extraInformationHelper2 = new ExtraInformationHelper(Session, value);
				// The response values are written only when SetStatus returns true.
				if (extraInformationHelper2.SetStatus(EveExtraInformationStep.Anliefern, transportResponseType, extraResponseMessage))
				{
					extraInformationHelper2.FillValuesForDataSupply(transportResponseType);
				}
				// Only error-weighted flags count; warnings still leave the message successful.
				List<ExtraFlag> list3 = extraResponseMessage.Flags.Where((ExtraFlag x) => x.Weight.IsError()).ToList();
				list2.AddRange(list3);
				bool flag = list3.Count == 0;
				// Example: transport request ID T1 and message request ID M2 give the external ID
				// T1/M2.
				string externeId = $"{requestId}/{item.MessageHeader.RequestDetails.RequestID.Value}";
				// Every message is recorded, failed or not, before any exception. A successful one
				// is marked sent even when another message in the same response failed.
				AddTransfer(ExtraSvStep.SendMessage, externeId, value, file, response, flag, EveUebertragungsArt.Produktiv, flag);
				if (flag)
				{
					value.VersandStatus = EveVersandStatus.Sended;
				}
			}
			// Errors of all messages are collected and thrown together after the loop, so every
			// transmission has its transfer recorded first.
			if (list2.Count != 0)
			{
				throw new ExtraContentException(list2);
			}
		}

		public override IReadOnlyCollection<EveServerFeedback> QueryProcessingResult(IReadOnlyCollection<EveDatenSendung> transmissions)
		{
			List<TransmissionInfo> transmissionInfos = transmissions.Select((EveDatenSendung transmission) => new
			{
				transmission = transmission,
				file = TransferUtilities.GetFile(transmission)
			}).Select(a => new TransmissionInfo(a.transmission, a.file)).ToList();
			if (transmissionInfos.Select((TransmissionInfo x) => x.Mandant).Distinct().Count() > 1)
			{
				throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");
			}
			// If reached with an empty collection, First throws InvalidOperationException.
			Mandant mandant = transmissionInfos.First().Mandant;
			DataRequestInfo requestInfo = CreateDataRequest().Create(transmissionInfos, filterByResponseId: true);
			DataRequestResult queryResult = Query(requestInfo);
			// QueriedTransmissions is attached before ProcessQueryResult runs. The AckRequests of
			// all processing results are then flattened into one list.
			queryResult.QueriedTransmissions = transmissions;
			return ProcessQueryResult(mandant, queryResult).SelectMany((ExtraQueryProcessingResult x) => x.AckRequests).ToList();
		}

		public override void AcknowledgeProcessingResult(IReadOnlyCollection<EveServerFeedback> ackRequests)
		{
			// Feedback is grouped per Mandant because an acknowledge request may carry only one;
			// CreateAcknowledgePackages then splits each group into packages.
			foreach (IGrouping<Mandant, EveServerFeedback> item in from x in ackRequests
				group x by x.Mandant)
			{
				foreach (IReadOnlyCollection<EveServerFeedback> item2 in TransferUtilities.CreateAcknowledgePackages(item.ToList(), 100, 100))
				{
					Mandant mandant = item2.First().Mandant;
					DataRequestInfo dataRequestInfo = CreateDataAcknowledge().Create(item2);
					byte[] requestData = dataRequestInfo.RequestData;
					// Unlike Send, this step picks the test endpoint from the test-message setting
					// alone.
					byte[] response = Transfer(mandant.Absender, GetEuBPUri(ExtraSvStep.Acknowledge, Quanedex.Common.DConfiguration.SysSendExtraTestMessage), requestData, new DataAcknowledgeSimulation(SettingsAppId));
					TransportResponseType transportResponseType = ExtraStandard.ExtraUtilities.Deserialize<TransportResponseType>(response);
					List<ExtraFlag> list = (from x in transportResponseType.GetErrors()
						select x.AsExtraFlag()).ToList();
					DataRequestResult dataRequestResult = new DataRequestResult(dataRequestInfo, response, transportResponseType, EveMeldeDatenVerfahrensKuerzel.HinweiseE617, false);
					// The acknowledge result is saved before errors are thrown, so a rejected
					// package is still recorded; the exception stops the remaining packages and
					// Mandants.
					SaveAcknowledgeInfo(item2, dataRequestResult, list);
					if (list.Count != 0)
					{
						throw new ExtraContentException(list);
					}
				}
			}
		}

		/// <summary>
		/// Transfers a prepared data request and parses the response. Error flags become an
		/// ExtraContentException; otherwise the parsed result is returned.
		/// </summary>
		private DataRequestResult Query(DataRequestInfo requestInfo)
		{
			byte[] requestData = requestInfo.RequestData;
			AbsenderOnlineversand absender = requestInfo.Mandant.Absender;
			byte[] response = Transfer(absender, GetEuBPUri(ExtraSvStep.QueryResponse, Quanedex.Common.DConfiguration.SysSendExtraTestMessage), requestData, new DataRequestSimulation(SettingsAppId));
			TransportResponseType transportResponseType = ExtraStandard.ExtraUtilities.Deserialize<TransportResponseType>(response);
			List<ExtraFlag> list = (from x in transportResponseType.TransportHeader.GetErrors()
				select x.AsExtraFlag()).ToList();
			// When the header lists no errors but the report's highest weight is Error, the
			// report's flags are raised instead, so the failure is not lost.
			if (list.Count == 0 && transportResponseType.TransportHeader.ResponseDetails?.Report?.highestWeight == ExtraFlagWeight.Error)
			{
				list.AddRange(from x in transportResponseType.TransportHeader.GetReportFlags()
					select x.AsExtraFlag());
			}
			if (list.Count != 0)
			{
				throw new ExtraContentException(list);
			}
			// Certificates stored for the sender's Betriebsnummer are passed into
			// DataRequestResult along with the response.
			List<System.Security.Cryptography.X509Certificates.X509Certificate2> certs = new OstcCertStore(Session, absender).GetCertificates(SenderId.FromId(absender.Betriebsnummer)).ToList();
			DataRequestResult dataRequestResult = new DataRequestResult(requestInfo, response, transportResponseType, certs, EveMeldeDatenVerfahrensKuerzel.HinweiseE617, true);
			// Request info is saved only when the response carried packages, here without the HTTP
			// container; ProcessEubp may save it again with it.
			if (dataRequestResult.Packages != null && dataRequestResult.Packages.Any())
			{
				SaveRequestInfo(dataRequestResult, saveToHttpContainer: false);
			}
			return dataRequestResult;
		}

		public override DataRequestResult Query(Mandant mandant, DataRequestType request)
		{
			DataRequestInfo requestInfo = CreateDataRequest().Create(mandant, request);
			return Query(requestInfo);
		}

		public override DataRequestResult Query(Mandant mandant, ListOfDataRequestType requests)
		{
			// Several queries in one request are not supported, so this overload always throws.
			throw new NotSupportedException("euBP unterstützt keine mehreren Abfragen in einem Request.");
		}

		/// <summary>
		/// Hands the packages to an EuBpResponseHandler for the Mandant and returns its results.
		/// The query is saved to the HTTP container only when the handler sets SaveToBlob.
		/// </summary>
		private IEnumerable<ExtraQueryProcessingResult> ProcessEubp(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			EuBpResponseHandler euBpResponseHandler = new EuBpResponseHandler(Session, mandant);
			euBpResponseHandler.Handle(packages);
			if (euBpResponseHandler.SaveToBlob)
			{
				SaveRequestInfo(queryResult, saveToHttpContainer: true);
			}
			return euBpResponseHandler.Results;
		}
	}
}
