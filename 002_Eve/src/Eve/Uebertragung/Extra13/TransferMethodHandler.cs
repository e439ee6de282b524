/*
 * Base class for eXTra 1.3 transfer handlers. Derived classes issue the queries and register one
 * delegate per procedure code in MessageTypeProcessors. ProcessQueryResult groups a result's
 * packages by procedure, passes each group to its delegate and collects what the delegates return.
 * Transfer adds a check after the base transfer that turns an eXTra 1.4 error document into an
 * exception. SaveRequestInfo and SaveAcknowledgeInfo archive the exchanged bytes through
 * TransferUtilities; SaveAcknowledgeInfo also writes acknowledgements into the NHibernate session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Common;
using Quanedex.Common.Storage.Blob;
using Quanedex.Entities;
using Eve.DB;
using ExtraStandard;
using ExtraStandard.Extra13;
using NHibernate;

namespace Eve.Uebertragung.Extra13
{
	/// <summary>
	/// Base for eXTra 1.3 transfer handlers: routes the reply messages of a query to a processor
	/// chosen by procedure and records the acknowledgements.
	/// </summary>
	public abstract class TransferMethodHandler : ExtraTransferMethodHandler
	{
		/// <summary>
		/// Filled by derived classes. A procedure without an entry is skipped without notice, so
		/// its packages yield no result.
		/// </summary>
		protected Dictionary<EveMeldeDatenVerfahrensKuerzel, ProcessMessageTypeDelegate> MessageTypeProcessors =
			new Dictionary<EveMeldeDatenVerfahrensKuerzel, ProcessMessageTypeDelegate>();

		protected TransferMethodHandler(ISession session) : base(session)
		{
		}

		public abstract DataRequestResult Query(Mandant mandant, DataRequestType request);

		public abstract DataRequestResult Query(Mandant mandant, ListOfDataRequestType requests);

		/// <summary>An eXTra error document instead of a response becomes an ExtraProtocolException.</summary>
		protected override byte[] Transfer(AbsenderOnlineversand absender, Uri url, byte[] request, ITransferSimulation simulation)
		{
			// The response bytes are tried as an eXTra 1.4 error document. If that succeeds, its
			// flags are thrown as an ExtraProtocolException and nothing is returned.
			var result = base.Transfer(absender, url, request, simulation);
			if (ExtraStandard.Extra14.ExtraUtilities.TryDeserializeError(result, out var error))
				throw new ExtraProtocolException(ExtraStandard.Extra14.ExtraUtilities.GetFlags(error).Select(ExtraStandard.Extra14.ExtraUtilities.AsExtraFlag).ToList());
			return result;
		}

		public IEnumerable<ExtraQueryProcessingResult> ProcessQueryResult(Mandant mandant, DataRequestResult queryResult)
		{
			var values = new List<ExtraQueryProcessingResult>();
			// Groups follow the order in which each procedure first appears. For example, packages
			// of procedures A, B, A give one call for A with two packages, then one call for B. If
			// Packages is empty, the result is empty.
			foreach (var group in queryResult.Packages.GroupBy(x => x.Verfahren))
			{
				if (MessageTypeProcessors.TryGetValue(group.Key, out var process))
					values.AddRange(process(mandant, queryResult, group.ToList()));
			}
			return values;
		}

		/// <summary>
		/// Records one acknowledgement per feedback; only a successful one clears the feedback's
		/// pending flag.
		/// </summary>
		protected virtual void SaveAcknowledgeInfo(IReadOnlyCollection<EveServerFeedback> ackRequests, DataRequestResult requestResult, IReadOnlyCollection<ExtraFlag> errors)
		{
			// The transport request ID is used both for the archive call and for the three blob
			// IDs built below.
			var requestId = requestResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value;
			TransferUtilities.SaveRequest(Session, ExtraSvMeldung.ExtraSvStep.Acknowledge, requestId, requestResult.RequestInfo.RequestData, requestResult.ResponseData, requestResult.RequestInfo.QueryData);

			foreach (var ackRequest in ackRequests)
			{
				// Each feedback gets its own acknowledgement whose Feedbacks set holds only that
				// feedback. All of them share the request ID, response ID, blob names and outcome;
				// any error at all marks every one as failed.
				var acknowledge = new EveServerAcknowledgement
				{
					RequestId = requestId,
					ResponseId = requestResult.Response.TransportHeader.ResponseDetails?.ResponseID?.Value,
					RequestBlobId = $"{ExtraSvMeldung.ExtraSvStep.Acknowledge}/{requestId}/request.xml",
					ResponseBlobId = $"{ExtraSvMeldung.ExtraSvStep.Acknowledge}/{requestId}/response.xml",
					AcknowledgeBlobId = $"{ExtraSvMeldung.ExtraSvStep.Acknowledge}/{requestId}/query.xml",
					Feedbacks = new HashSet<EveServerFeedback>(EveServerCommunicationComparer<EveServerFeedback>.Default) { ackRequest },
					Success = errors.Count == 0,
					ErrorMessage = TransferUtilities.GetMessage(errors),
					Timestamp = DateTime.UtcNow,
				};

				// On failure IsAckRequired is left as it was, but the attempt is still added to
				// the feedback's acknowledgements.
				if (acknowledge.Success)
					ackRequest.IsAckRequired = false;
				ackRequest.Acknowledgements.Add(acknowledge);
				// Both objects are only handed to the session; nothing is flushed or committed
				// here.
				Session.Save(acknowledge);
				Session.SaveOrUpdate(ackRequest);
			}
		}

		/// <summary>Archives request, query and answer when forced or when logging is on.</summary>
		protected virtual void SaveRequestInfo(DataRequestResult requestResult, bool saveToHttpContainer)
		{
			// saveToHttpContainer is passed through to SaveRequest; the acknowledgement archive
			// call above does not pass it.
			TransferUtilities.SaveRequest(Session, ExtraSvMeldung.ExtraSvStep.QueryResponse,
				requestResult.RequestInfo.Request.TransportHeader.RequestDetails.RequestID.Value,
				requestResult.RequestInfo.RequestData, requestResult.ResponseData, requestResult.RequestInfo.QueryData, saveToHttpContainer);
		}

		/// <summary>
		/// Gets the whole query result plus only the packages of one procedure.
		/// </summary>
		protected delegate IEnumerable<ExtraQueryProcessingResult> ProcessMessageTypeDelegate(Mandant mandant,
			DataRequestResult queryResult,
			IReadOnlyCollection<ExtraMessagePackage> packages);
	}
}
