/*
 * Sends the results of eXTra 1.4 data requests to a processor for each procedure and records the
 * outcomes through the NHibernate session and blob storage. ProcessQueryResult groups the response
 * packages by procedure code and runs the delegate registered for each code in
 * MessageTypeProcessors. Processors either go through MessageResponseHandler, import numbers
 * directly, or call Process with a specific IResponseHandler. Each processor returns
 * ExtraQueryProcessingResult values that carry EveServerFeedback acknowledgement requests.
 * SaveAcknowledgeInfo later turns those feedbacks into acknowledgement records and updates the
 * protocol entries of the linked transmissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Quanedex.Common;
using Quanedex.Common.Storage.Blob;
using Quanedex.Entities;
using Eve.DB;
using Eve.MeldeDaten;
using ExtraStandard;
using ExtraStandard.Extra14;
using NHibernate;

namespace Eve.Uebertragung.Extra14
{
	public abstract class TransferMethodHandler : ExtraTransferMethodHandler
	{
		/// <summary>
		/// Maps each procedure code to its processor. It is protected, so derived handlers can add
		/// or replace entries. Codes without an entry are skipped by ProcessQueryResult.
		/// </summary>
		protected Dictionary<EveMeldeDatenVerfahrensKuerzel, ProcessMessageTypeDelegate> MessageTypeProcessors;

		protected TransferMethodHandler(ISession session) : base(session)
		{
			// Both EEL codes go to ProcessEEL, which passes EEL to the pending handler even for
			// EELStornoEintrag groups.
			MessageTypeProcessors = new Dictionary<EveMeldeDatenVerfahrensKuerzel, ProcessMessageTypeDelegate>
			{
				{
					EveMeldeDatenVerfahrensKuerzel.RVStammVZAServer, ProcessDefault
				},
				{
					EveMeldeDatenVerfahrensKuerzel.RVStammVZAServerGDA, ProcessDefault
				},
				{
					EveMeldeDatenVerfahrensKuerzel.DEUEVList, ProcessDefault
				},
				{
					EveMeldeDatenVerfahrensKuerzel.SVAusweisdaten, ProcessDefault
				},
				{
					EveMeldeDatenVerfahrensKuerzel.SVNDDaten, ProcessDefault
				},
				{
					EveMeldeDatenVerfahrensKuerzel.EEL, ProcessEEL
				},
				{
					EveMeldeDatenVerfahrensKuerzel.EELStornoEintrag, ProcessEEL
				},
				{
					EveMeldeDatenVerfahrensKuerzel.VSANRS, ProcessVSA
				}
			};
		}

		public abstract DataRequestResult Query(Mandant mandant, DataRequestType request);

		public abstract DataRequestResult Query(Mandant mandant, ListOfDataRequestType requests);

		protected override byte[] Transfer(AbsenderOnlineversand absender, Uri url, byte[] request, ITransferSimulation simulation)
		{
			// A successful transport can still return an eXTra error document. Turning its flags
			// into ExtraProtocolException keeps callers from parsing it as a normal response.
			var result = base.Transfer(absender, url, request, simulation);

			if (ExtraStandard.Extra14.ExtraUtilities.TryDeserializeError(result, out ExtraErrorType error))
			{
				throw new ExtraProtocolException(error.GetFlags().Select(x=>x.AsExtraFlag()).ToList());
			}

			return result;
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessDefault(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			var response = queryResult.Response;
			IReadOnlyCollection<X509Certificate2> certificates = queryResult.DecryptionCertificates;
			var requestData = queryResult.RequestInfo.RequestData;
			var responseData = queryResult.ResponseData;
			IReadOnlyCollection<EveDatenSendung> transmissions = queryResult.QueriedTransmissions;
			var requestId = response.TransportHeader.RequestDetails.RequestID.Value;
			// Each transmission the handler reports is logged as a QueryResponse pickup step,
			// using the same request id and raw request/response bytes.
			var responseHandler = new MessageResponseHandler(Session, certificates, transmissions);
			responseHandler.AddTransfer += (s, e) =>
			{
				AddTransfer(ExtraSvMeldung.ExtraSvStep.QueryResponse, requestId, e.Transmission, requestData, responseData, e.IsSuccess, EveUebertragungsArt.Abholung, e.IsTransferStepFinished);
			};

			var result = responseHandler.Process(mandant, packages);

			// When the handler asks for it, the request, query and response bytes are uploaded
			// even if transmission logging is switched off.
			if (result.SaveToBlob)
			{
				SaveRequestInfo(queryResult, true);
			}

			// A lookup is used because one message id can map to several packages.
			var packageResponseTypes = packages.ToLookup(x => x.GetMessageId(), x => x.Package);
			// ToDictionary throws if two result transmissions share an eXTra message id, so the
			// ids must be unique.
			foreach (var item in result.TransmissionsToFiles.ToDictionary(x => x.Key.GetExtraMessageId(), x => x.Key))
			{
				var messageId = item.Key;
				var transmission = item.Value;
				var information = new ExtraInformationHelper(Session, transmission);
				// The key is found by Equals among the package keys, and that key object is then
				// used to index the lookup.
				var matchingMessageId = packageResponseTypes.FirstOrDefault(x => x.Key.Equals(messageId))?.Key;
				foreach (var packageType in packageResponseTypes[matchingMessageId].ToList())
				{
					// Detail values are filled only when SetStatus accepts the response for this
					// package.
					if (information.SetStatus(EveExtraInformationStep.QueryResponseInformation, response, packageType,
						matchingMessageId))
					{
						information.FillValuesForDataRequest(response, packageType);
					}
				}
			}

			return result.QueryProcessingResults;
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessVSA(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			var requestTimestamp = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.TimeStamp;
			var values = new List<ExtraQueryProcessingResult>();
			var requestId = queryResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value;
			var responseId = queryResult.Response.TransportHeader.ResponseDetails.ResponseID.Value;
			// These blob names are only recorded in the feedback. Nothing is uploaded here.
			var requestFile =
				$"Query/{requestId}/request.xml";
			var queryFile =
				$"Query/{requestId}/query.xml";
			var responseFile =
				$"Query/{requestId}/response.xml";
			// Each package produces one feedback. That feedback needs acknowledgement and succeeds
			// only when the package header has no errors.
			foreach (var packageEntry in packages)
			{
				var packageResponseId = packageEntry.Package.PackageHeader.ResponseDetails.ResponseID.Value;
				var errors = packageEntry.Package.PackageHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
				values.Add(new ExtraQueryProcessingResult
				{
					AckRequests = new[]
					{
						new EveServerFeedback
						{
							RequestId = requestId,
							ResponseId = responseId,
							Mandant = mandant,
							RequestBlobId = requestFile,
							ResponseBlobId = responseFile,
							QueryBlobId = queryFile,
							Acknowledgements = new HashSet<EveServerAcknowledgement>(EveServerCommunicationComparer<EveServerAcknowledgement>.Default),
							Timestamp = requestTimestamp.ToUniversalTime(),
							MessageType = EveMeldeDatenVerfahrensKuerzel.VSANRS,
							TrackingId = packageResponseId,
							IsAckRequired = true,
							Success =  errors.Count == 0,
							ErrorMessage = TransferUtilities.GetMessage(errors)
						}
					},
					Flags = packageEntry.GetFlags().ToList(),
					ResponseId = responseId
				});
				// Numbers are imported and saved for every package, including packages whose
				// header reports errors.
				var daten = new SvnrImport(mandant, packageEntry.File, DatenHerkunft.Server, packageEntry.File.Dateiname.OriginalName, packageEntry.File.Verfahren, packageEntry.DecryptionCertificates);
				foreach (var result in daten.Svnr)
				{
					Session.Save(result);
				}
			}
			return values;
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessA1S(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			var requestLogInfo = new ExtraRequestLogInfo(queryResult, "Query");
			var responseHandler = new A1ResponseHandler(Session);
			// Select is lazy, so Process runs only when the caller enumerates the result.
			// ProcessQueryResult does this through AddRange.
			return packages.Select(package => Process(requestLogInfo, responseHandler, mandant, queryResult, package));
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessA1A(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			return ProcessA1S(mandant, queryResult, packages);
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessARV(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			return ProcessRVA(mandant, queryResult, packages);
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessRVA(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			var responseHandler = new ARVResponseHandler(Session);
			var requestLogInfo = new ExtraRequestLogInfo(queryResult, "Query");
			return packages.Select(package => Process(requestLogInfo, responseHandler, mandant, queryResult, package));
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessEEL(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages)
		{
			// The same pending path handles EEL and EEL cancellation entries.
			return ProcessWithEvePending(mandant, queryResult, packages, EveMeldeDatenVerfahrensKuerzel.EEL);
		}

		protected IEnumerable<ExtraQueryProcessingResult> ProcessWithEvePending(Mandant mandant, DataRequestResult queryResult, IReadOnlyCollection<ExtraMessagePackage> packages, EveMeldeDatenVerfahrensKuerzel verfahrensKuerzel)
		{
			// This is an iterator, so the handler is created and the packages are processed only
			// once enumeration starts.
			var handler = new EvePendingResponseHandler(Session, verfahrensKuerzel);
			var requestLogInfo = new ExtraRequestLogInfo(queryResult, "Query");
			foreach (var item in packages)
			{
				yield return Process(requestLogInfo, handler, mandant, queryResult, item);
			}
		}

		public IEnumerable<ExtraQueryProcessingResult> ProcessQueryResult(Mandant mandant, DataRequestResult queryResult)
		{
			// Packages are grouped by procedure. For example, two DEUEVList packages and one EEL
			// package form two groups and lead to two processor calls.
			var packages = queryResult.Packages.GroupBy(x => x.GetVerfahren());
			var values = new List<ExtraQueryProcessingResult>();
			foreach (var group in packages)
			{
				if (MessageTypeProcessors.TryGetValue(group.Key, out var processMessageType))
				{
					// ToList gives the processor a fixed collection. AddRange runs any lazy
					// processor output before this method returns.
					values.AddRange(processMessageType(mandant, queryResult, group.ToList()));
				}
			}
			return values;
		}

		/// <summary>
		/// Records one acknowledgement per feedback, applying the same error list to all of them,
		/// and updates every transmission linked to each feedback.
		/// </summary>
		protected virtual void SaveAcknowledgeInfo(IReadOnlyCollection<EveServerFeedback> ackRequests, DataRequestResult requestResult, IReadOnlyCollection<ExtraFlag> errors)
		{
			var requestId = requestResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value;
			var requestFile =
				$"Acknowledge/{requestId}/request.xml";
			var queryFile =
				$"Acknowledge/{requestId}/query.xml";
			var responseFile =
				$"Acknowledge/{requestId}/response.xml";

			// Upload is optional here, but the blob names below are stored on every
			// acknowledgement regardless.
			if (DConfiguration.OluempLogExtraTransmissions)
			{
				using (var client = new BlobClient(Session.SessionFactory))
				{
					var container = client.GetContainerReference("ExtraTransmissions");
					container.CreateIfNotExists();
					container.GetBlobReference(requestFile)
						.UploadFromStream(new System.IO.MemoryStream(requestResult.RequestInfo.RequestData));
					container.GetBlobReference(queryFile)
						.UploadFromStream(new System.IO.MemoryStream(requestResult.RequestInfo.QueryData));
					container.GetBlobReference(responseFile)
						.UploadFromStream(new System.IO.MemoryStream(requestResult.ResponseData));
				}
			}

			var feedbackIds = ackRequests.Select(x => x.Id).ToList();

			// A single query loads the transmissions for all the feedback ids, instead of one
			// query per feedback.
			var transmissionLookup = Session.Query<EveDatenSendungErgSv>()
				.Where(x => feedbackIds.Contains(x.Feedback.Id))
				.ToLookup(x => x.Feedback.Id, x => x.DatenSendung);

			var responseId = requestResult.Response.TransportHeader.ResponseDetails.ResponseID.Value;
			foreach (var ackRequest in ackRequests)
			{
				var acknowledge = new EveServerAcknowledgement
				{
					RequestId = requestId,
					ResponseId = responseId,
					RequestBlobId = requestFile,
					ResponseBlobId = responseFile,
					AcknowledgeBlobId = queryFile,
					Feedbacks = new HashSet<EveServerFeedback>(EveServerCommunicationComparer<EveServerFeedback>.Default)
					{
						ackRequest
					},
					Success = errors.Count == 0,
					ErrorMessage = TransferUtilities.GetMessage(errors),
					Timestamp = DateTime.UtcNow,
				};

				// A failed acknowledgement leaves IsAckRequired set, so the feedback still counts
				// as needing acknowledgement.
				if (acknowledge.Success)
				{
					ackRequest.IsAckRequired = false;
				}

				ackRequest.Acknowledgements.Add(acknowledge);

				// A feedback with no linked transmissions gets an empty sequence, so only its
				// acknowledgement is saved.
				foreach (var transmission in transmissionLookup[ackRequest.Id])
				{
					var information = new ExtraInformationHelper(Session, transmission);

					//Request
					information.FillValuesForAcknowledge(requestResult.RequestInfo.Request);

					//Answer
					if (information.SetStatus(EveExtraInformationStep.AckInformation, requestResult.Response))
					{
						information.FillValuesForAcknowledge(requestResult.Response);
					}

					//Protocol entry
					if (transmission.ProtocolEntry == null)
					{
						transmission.ProtocolEntry = transmission.CreateProtocolEntry("Send", transmission.GetFixedSendMessageType(), (Annahmestelle)null, ackRequest.Mandant);
						transmission.ProtocolEntry.DestinationEmail = "Kom-Server";
					}

					transmission.ProtocolEntry.Response = acknowledge.Success ? "Die Meldung wurde quittiert." : acknowledge.ErrorMessage;
					transmission.ProtocolEntry.IsAcknowledged = true;
					// This uses local time, while the acknowledgement timestamp above uses UtcNow.
					transmission.ProtocolEntry.AcknowledgeTimestamp = DateTime.Now;
					Session.SaveOrUpdate(transmission.ProtocolEntry);

					Session.Update(transmission);
				}

				// The acknowledgement and the feedback are saved after the transmissions are
				// updated. The feedback now references the new acknowledgement.
				Session.Save(acknowledge);
				Session.SaveOrUpdate(ackRequest);
			}


		}

		/// <summary>
		/// Turns one package into one result with a single feedback. The given response handler
		/// supplies the transmissions and the final success state.
		/// </summary>
		protected ExtraQueryProcessingResult Process(ExtraRequestLogInfo requestLogInfo, IResponseHandler responseHandler, Mandant mandant, DataRequestResult queryResult, ExtraMessagePackage package)
		{
			var packageResponseId = package.Package.PackageHeader.ResponseDetails.ResponseID.Value;
			var errors = package.Package.PackageHeader.GetErrors().Select(x => x.AsExtraFlag()).ToList();
			// Success starts from the package header errors, and the handler decides which branch
			// runs.
			var success = errors.Count == 0;
			var errorMessage = TransferUtilities.GetMessage(errors);

			EveDatenSendung[] transmissions;
			if (success)
			{
				var processResult = responseHandler.Process(package.File, mandant, null);
				// The handler can still mark a clean package as failed. With no messages the error
				// text becomes null, replacing the header text.
				success = processResult.Erfolg;
				errorMessage = processResult.Fehlermeldungen != null ? String.Join("\n\n", processResult.Fehlermeldungen) : null;
				transmissions = processResult.Versandmeldungen.ToArray();
			}
			else
			{
				// Failed packages are handed to the handler's error path with the data container
				// name, sender id and receiver id. That path returns the affected transmissions.
				var processResult = responseHandler.ProcessError(
					TransferUtilities.GetDataContainerName(package.Package),
					package.Package.PackageHeader.Sender.SenderID.Value,
					package.Package.PackageHeader.Receiver.ReceiverID.Value,
					errorMessage,
					mandant,
					null);

				// Here the header error text is kept unless the handler returns its own messages.
				if (processResult.Fehlermeldungen != null)
				{
					errorMessage = String.Join("\n\n", processResult.Fehlermeldungen);
				}
				transmissions = processResult.Versandmeldungen.ToArray();
			}

			// If the response is missing, queryId is null and ResponseId falls back to the
			// package's response id.
			var queryId = queryResult.Response?.TransportHeader.ResponseDetails.ResponseID.Value;
			return new ExtraQueryProcessingResult
			{
				AckRequests = new[]
				{
					new EveServerFeedback
					{
						RequestId = requestLogInfo.RequestId,
						ResponseId = queryId,
						Mandant = mandant,
						RequestBlobId = requestLogInfo.BlobNameRequest,
						ResponseBlobId = requestLogInfo.BlobNameResponse,
						QueryBlobId = requestLogInfo.BlobNameQuery,
						Acknowledgements = new HashSet<EveServerAcknowledgement>(EveServerCommunicationComparer<EveServerAcknowledgement>.Default),
						Timestamp = requestLogInfo.RequestTimestampUtc.ToUniversalTime(),
						MessageType = EveMeldeDatenVerfahrensKuerzel.DEUEV,
						TrackingId = packageResponseId,
						IsAckRequired = true,
						Success = success,
						ErrorMessage = errorMessage,
					}
				},
				Transfers = transmissions,
				ResponseId = queryId ?? packageResponseId,
				Flags = package.GetFlags().ToList()
			};
		}

		/// <summary>
		/// Always returns the blob names for the request. The data is uploaded only when forceSave
		/// is set or transmission logging is enabled.
		/// </summary>
		protected virtual ExtraRequestLogInfo SaveRequestInfo(DataRequestResult requestResult, bool forceSave = false)
		{
			var request = new ExtraRequestLogInfo(requestResult, "Query");
			if (forceSave || DConfiguration.OluempLogExtraTransmissions)
			{
				using (var client = new BlobClient(Session.SessionFactory))
				{
					var container = client.GetContainerReference("ExtraTransmissions");
					container.CreateIfNotExists();
					container.GetBlobReference(request.BlobNameRequest)
						.UploadFromStream(new System.IO.MemoryStream(requestResult.RequestInfo.RequestData));
					container.GetBlobReference(request.BlobNameQuery)
						.UploadFromStream(new System.IO.MemoryStream(requestResult.RequestInfo.QueryData));
					container.GetBlobReference(request.BlobNameResponse)
						.UploadFromStream(new System.IO.MemoryStream(requestResult.ResponseData));
				}
			}

			return request;
		}

		/// <summary>
		/// Common signature for the processors stored in MessageTypeProcessors: they receive a
		/// client, the whole request result, and one procedure's packages.
		/// </summary>
		protected delegate IEnumerable<ExtraQueryProcessingResult> ProcessMessageTypeDelegate(Mandant mandant,
			DataRequestResult queryResult,
			IReadOnlyCollection<ExtraMessagePackage> packages);
	}
}
