/*
 * Builds the eXTra 1.4 transport requests sent to a communication server: a data request that
 * wraps a DataRequestType, and a confirmation of receipt that lists the tracking IDs of feedbacks.
 * Both go through Create, which takes the sender from the client's Absender and the receiver and
 * profile from the arguments. Create also sets a new GUID request ID and a local time stamp, and
 * places the content in the body. The returned info holds the request object, its serialized
 * bytes, and the serialized content as query data.
 */
using System;
using System.Linq;
using Eve.Uebertragung.ExtraSvMeldung;
using ExtraStandard;
using ExtraStandard.Extra14;
using Quanedex.Entities;

namespace Eve.Uebertragung.Extra14
{
	/// <summary>
	/// The eXTra 1.4 service requests to a communication server: a data request for the replies of
	/// a procedure and the confirmation of receipt of fetched replies.
	/// </summary>
	internal static class Extra14Requests
	{
		public static DataRequestInfo CreateDataRequest(Mandant mandant, string receiverId, string receiverName, string profile, DataRequestType query)
		{
			return Create(mandant, receiverId, receiverName, profile, ExtraDataType.DataRequest, ExtraScenario.RequestWithResponse, query, query.Serialize());
		}

		public static DataRequestInfo CreateAcknowledge(Mandant mandant, string receiverId, string receiverName, string profile, System.Collections.Generic.IEnumerable<EveServerFeedback> ackRequests)
		{
			// Tracking IDs are sent once each under the ResponseID property. For example,
			// feedbacks with IDs X, Y, X give two values; no feedbacks give an empty value array.
			var confirmation = new ConfirmationOfReceiptType
			{
				PropertySet = new PropertySetType
				{
					name = ExtraPropertySetName.ResponseID,
					type = XSDPrefixedTypeCodes1.xs_String,
					Value = ackRequests.Select(x => x.TrackingId).Distinct().Select(x => new ExtraStandard.Extra14.ValueType { Value = x }).ToArray(),
				},
			};
			// Differs from the data request only in data type, scenario and content.
			return Create(mandant, receiverId, receiverName, profile, ExtraDataType.ConfirmationOfReceipt, ExtraScenario.RequestWithAcknowledgement, confirmation, confirmation.Serialize());
		}

		private static DataRequestInfo Create(Mandant mandant, string receiverId, string receiverName, string profile, string dataType, string scenario, object content, byte[] queryData)
		{
			var absender = mandant.Absender;
			// The request ID is new on every call, so two requests built from the same arguments
			// differ. TimeStamp is local time, not UTC.
			var request = new TransportRequestType
			{
				version = SupportedVersionsType.Item14,
				profile = profile,
				TransportHeader = new TransportRequestHeaderType
				{
					Sender = new SenderType
					{
						SenderID = new ClassifiableIDType { Value = absender.Betriebsnummer },
						Name = new TextType { Value = absender.Name1 },
					},
					Receiver = new ReceiverType
					{
						ReceiverID = new ClassifiableIDType { Value = receiverId },
						Name = new TextType { Value = receiverName },
					},
					RequestDetails = new RequestDetailsType
					{
						RequestID = new ClassifiableIDType { Value = Guid.NewGuid().ToString() },
						TimeStamp = DateTime.Now,
						TimeStampSpecified = true,
						Application = new ApplicationType
						{
							Product = new TextType { Value = ExtraSvKonfig.Product },
							Manufacturer = ExtraSvKonfig.Manufacturer,
						},
						DataType = dataType,
						Scenario = scenario,
					},
				},
				TransportBody = new TransportRequestBodyType
				{
					Items = new object[] { new DataType1 { Item = new ElementSequenceType { Any = new[] { content } } } },
				},
			};
			// The request is serialized here; later changes to the request object do not reach
			// RequestData.
			return new DataRequestInfo(mandant, request, request.Serialize(), queryData);
		}
	}
}
