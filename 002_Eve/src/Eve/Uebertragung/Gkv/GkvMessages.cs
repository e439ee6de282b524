/*
 * Builds and validates the eXTra 1.4 requests sent to the GKV communication server: data requests
 * that fetch replies, one per procedure, and the acknowledgement of fetched replies. Every request
 * is addressed with the handler's receiver ID and name and the DeuevGkv14 profile. Its request
 * data is checked by a GKV validator before it is returned.
 */
using System.Collections.Generic;
using System.Linq;
using Eve.Uebertragung.Extra14;
using ExtraStandard.Extra14;
using ExtraStandard.GkvKomServer;
using ExtraStandard.GkvKomServer.Validation.Extra14;
using ExtraStandard.Validation;
using Quanedex.Entities;

namespace Eve.Uebertragung.Gkv.Messages
{
	/// <summary>
	/// Data requests to the GKV communication server for the replies to transmissions or of a
	/// procedure.
	/// </summary>
	public class GkvMessageDataRequest
	{
		public GkvMessageDataRequest(GkvTransferMethodHandler handler)
		{
			Handler = handler;
		}

		public GkvTransferMethodHandler Handler { get; }

		/// <summary>One request per procedure under which the transmissions' replies come back.</summary>
		public IEnumerable<DataRequestInfo> Create(IReadOnlyCollection<TransmissionInfo> transmissionInfos)
		{
			// The Mandant comes from the first transmission, so an empty collection makes First
			// throw InvalidOperationException. Distinct collapses procedures named by several
			// files: two transmissions whose files name the same procedure give one request.
			// ToList builds and validates all requests at once.
			var mandant = transmissionInfos.First().Mandant;
			return transmissionInfos
				.SelectMany(x => x.File.GetResponsePackageProcedures())
				.Distinct()
				.Select(x => Create(mandant, x))
				.ToList();
		}

		private DataRequestInfo Create(Mandant mandant, string procedure)
		{
			// The query has a single string argument on the Procedure property, whose operand is
			// the procedure name.
			var query = new DataRequestType
			{
				version = DataRequestTypeVersion.Item3,
				Query = new[]
				{
					new DataRequestArgumentType
					{
						property = ExtraStandard.ExtraPropertyName.Procedure,
						type = XSDPrefixedTypeCodes1.xs_String,
						ItemsElementName = new[] { ItemsChoiceType4.Operand },
						Items = new object[] { new OperandType { Value = procedure } },
					},
				},
			};
			return Create(mandant, query);
		}

		public DataRequestInfo Create(Mandant mandant, DataRequestType request)
		{
			var info = Extra14Requests.CreateDataRequest(mandant, GkvTransferMethodHandler.ReceiverID, GkvTransferMethodHandler.ReceiverName, ExtraProfile.DeuevGkv14, request);
			new GkvExtraValidator(ExtraMessageType.Request, ExtraTransportDirection.Request, false).Validate(info.RequestData);
			return info;
		}

		/// <summary>The server takes one data request per transport.</summary>
		public DataRequestInfo Create(Mandant mandant, ListOfDataRequestType requests)
		{
			// A null DataRequest array makes the left side null, which also differs from 1, so
			// null, empty and multi-entry lists all throw.
			if (requests.DataRequest?.Length != 1)
				throw new System.NotSupportedException("Der GKV-Kommunikationsserver nimmt eine Datenanforderung je Anfrage.");
			return Create(mandant, requests.DataRequest[0]);
		}
	}

	/// <summary>
	/// The confirmation of receipt of fetched replies to the GKV communication server.
	/// </summary>
	public class GkvMessageDataAcknowledge
	{
		public GkvMessageDataAcknowledge(GkvTransferMethodHandler handler)
		{
			Handler = handler;
		}

		public GkvTransferMethodHandler Handler { get; }

		public DataRequestInfo Create(IReadOnlyCollection<EveServerFeedback> ackRequests)
		{
			// Empty input passes this check but then fails at First with
			// InvalidOperationException.
			if (ackRequests.Select(x => x.Mandant.Id).Distinct().Count() > 1)
				throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");

			var info = Extra14Requests.CreateAcknowledge(ackRequests.First().Mandant, GkvTransferMethodHandler.ReceiverID, GkvTransferMethodHandler.ReceiverName, ExtraProfile.DeuevGkv14, ackRequests);
			new GkvExtraValidator(ExtraMessageType.AcknowledgeProcessingResult, ExtraTransportDirection.Request, false).Validate(info.RequestData);
			return info;
		}
	}
}
