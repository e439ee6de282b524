/*
 * Builds euBP data requests, which ask the communication server to send back responses to earlier
 * submissions. Create(transmissionInfos, filterByResponseId) runs the main path. CreateQuery first
 * gathers the transfer response ids recorded when each transmission's message was created and
 * turns them into one DataRequestType. Create(mandant, queryData, query) then validates that
 * query, wraps it with CreateFile in a transport envelope, validates the serialised transport and
 * bundles everything into a DataRequestInfo. Finally, every transmission fills its values from the
 * same transport request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quanedex.Entities;
using Eve.Uebertragung.Extra13;
using Eve.Uebertragung.ExtraSvMeldung;

using ExtraStandard;
using ExtraStandard.EuBP;
using ExtraStandard.EuBP.Extra13.Validation;
using ExtraStandard.Extra13;
using ExtraStandard.Validation;

namespace Eve.Uebertragung.EuBp.Messages
{
	/// <summary>
	/// Eine Datenanforderung (DSRV) an den euBP-Komserver.
	/// </summary>
	public class EuBpMessageDataRequest : IEuBpMessage
	{
		public EuBpMessageDataRequest(EuBpTransferMethodHandler handler)
		{
			Handler = handler;
		}

		public EuBpTransferMethodHandler Handler { get; }

		/// <summary>
		/// Wraps the query as the single element of the transport body. Each call gets a new GUID
		/// as request id and the current local time as its timestamp.
		/// </summary>
		private TransportRequestType CreateFile(AbsenderOnlineversand absender, DataRequestType query)
		{
			return new TransportRequestType
			{
				version = SupportedVersionsType.Item13,
				profile = EuBpConstants.Profile,

				TransportHeader = new TransportRequestHeaderType
				{
					Sender = new SenderType
					{
						SenderID = new ClassifiableIDType
						{
							Value = absender.Betriebsnummer,
						},
						Name = new TextType
						{
							Value = absender.Name1,
						},
					},
					Receiver = new ReceiverType
					{
						ReceiverID = new ClassifiableIDType
						{
							Value = EuBpTransferMethodHandler.ReceiverID,
						},
						Name = new TextType
						{
							Value = ExtraReceiverName.EuBP,
						},
					},
					RequestDetails = new RequestDetailsType
					{
						RequestID = new ClassifiableIDType
						{
							Value = Guid.NewGuid().ToString(),
						},
						TimeStamp = DateTime.Now,
						TimeStampSpecified = true,
						Application = new ApplicationType
						{
							Product = new TextType
							{
								Value = ExtraSvKonfig.Product,
							},
							Manufacturer = ExtraSvKonfig.Manufacturer,
						},
						Procedure = ExtraTransportProcedure.EuBP,
						DataType = ExtraStandard.ExtraDataType.DataRequest,
						Scenario = ExtraScenario.RequestWithResponse,
					},
				},
				TransportBody = new TransportRequestBodyType
				{
					Items = new object[]
					{
						new DataType1
						{
							Item = new ElementSequenceType
							{
								Any = new[] { query },
							},
						},
					},
				},
			};
		}

		/// <summary>
		/// Works out, per procedure code (Verfahren), the response id to filter on. Only a single
		/// resulting query is supported.
		/// </summary>
		private DataRequestType CreateQuery(IEnumerable<TransmissionInfo> transmissionInfos, bool filterByResponseId)
		{
			IEnumerable<IGrouping<EveMeldeDatenVerfahrensKuerzel, (EveMeldeDatenVerfahrensKuerzel Verfahren, List<long> ResponseIds)>> data =
				transmissionInfos
					.Select(x =>
					{
						// For each transmission, this loads the information entries of the
						// MessageCreated step, newest send timestamp first. Each response id is
						// parsed with long.Parse, so a non-numeric id throws a FormatException.
						var informationHelper   = new ExtraInformationHelper(Handler.Session, x.Transmission);
						List<EveExtraInformation> information =
							informationHelper.GetInformationsForStep(EveExtraInformationStep.MessageCreated)
								.OrderByDescending(y => y.SendTimestamp)
								.ToList();

						return (TransferUtilities.GetFile(x.Transmission).Verfahren, information.Select(y => long.Parse(y.SendMessageTransferResponseId)).ToList());
					})
					.GroupBy(x => x.Verfahren);

			var results = new List<DataRequestType>();

			foreach (IGrouping<EveMeldeDatenVerfahrensKuerzel, (EveMeldeDatenVerfahrensKuerzel Verfahren, List<long> ResponseIds)> grouping in data)
			{
				EveMeldeDatenVerfahrensKuerzel name = grouping.Key;
				// Takes the smallest response id across all transmissions of the group; for ids
				// {12, 7, 30} it is 7. Min throws if the group contains no ids at all.
				long                           max  = grouping.ToList().SelectMany(x => x.ResponseIds).Min();

				var arguments = new List<DataRequestArgumentType>();

				// With filtering on, the query asks for response ids compared against that value
				// with the GE operator, for example "7".
				if (filterByResponseId)
				{
					arguments.Add(new DataRequestArgumentType
								  {
									  property = ExtraPropertyName.ResponseID,
									  type     = XSDPrefixedTypeCodes1.xs_Integer,
									  @event   = EventNamesType.GreaterThan,
									  ItemsElementName = new[]
													   {
														   ItemsChoiceType4
															  .GE,
													   },
									  Items = new object[]
											  {
												  new OperandType
												  {
													  Value = max.ToString(),
												  },
											  },
								  }
								 );
				}

				// The list can only be empty here when filterByResponseId is false. Then every
				// response id above "0" is requested.
				if (arguments.Count == 0)
				{
					// Spezialfall: Wenn man initial eine Datenanforderung DSRV verschickt, gibt es keine älteren ResponseIds.
					arguments.Add(new DataRequestArgumentType
								  {
									  property = ExtraPropertyName.ResponseID,
									  type     = XSDPrefixedTypeCodes1.xs_Integer,
									  @event   = EventNamesType.GreaterThan,
									  ItemsElementName = new[]
													   {
														   ItemsChoiceType4.GT,
													   },
									  Items = new object[]
											  {
												  new OperandType
												  {
													  Value = "0",
												  },
											  },
								  }
								 );
				}

				var            request = new DataRequestType { version = DataRequestTypeVersion.Item2, Query = arguments.ToArray(), };
				DataRequestType query   = request;

				results.Add(query);
			}

			// Exactly one procedure group is accepted. An empty input yields no group, and two
			// procedures yield two queries; both cases fall through to the NotSupportedException.
			if (results.Count == 1)
			{
				return results.Single();
			}

			//Mehrere Anfragen sind aktuell bei der DSRV noch nicht möglich, unklar, ob es überhaupt so kommt
			throw new NotSupportedException("Die DSRV unterstützt keine mehrere Abfragen in einem Request.");
		}

		public DataRequestInfo Create(Mandant mandant, DataRequestType request)
		{
			byte[] data = ExtraUtilities.Serialize(request);

			return Create(mandant, data, request);
		}

		/// <summary>
		/// The query bytes are validated as a request message before the transport is built. The
		/// transport bytes are then validated as a transport message. A validation failure stops
		/// the call before any DataRequestInfo exists.
		/// </summary>
		public DataRequestInfo Create(Mandant mandant, byte[] queryData, DataRequestType query)
		{
			new EuBPValidator(ExtraMessageType.Request, ExtraTransportDirection.Send, false).Validate(queryData);

			TransportRequestType transport = CreateFile(mandant.Absender, query);

			byte[] transportData = ExtraUtilities.Serialize(transport);
			new EuBPValidator(ExtraMessageType.Transport, ExtraTransportDirection.Send, false).Validate(transportData);

			return new DataRequestInfo(mandant, transport, transportData, queryData);
		}

		public DataRequestInfo Create(IEnumerable<TransmissionInfo> transmissionInfos, bool filterByResponseId)
		{
			// Materialises the sequence only if it is not already a list, so CreateQuery and the
			// loop below enumerate the same items. The Mandant comes from the first transmission,
			// so an empty input throws here.
			IList<TransmissionInfo> transmissions = transmissionInfos as IList<TransmissionInfo> ?? transmissionInfos.ToList();
			Mandant                 mandant       = transmissions.First().Transmission.MeldeDaten.Mandant;

			DataRequestType query       = CreateQuery(transmissions, filterByResponseId);
			byte[]          queryData   = ExtraUtilities.Serialize(query);
			var             requestInfo = Create(mandant, queryData, query);

			TransportRequestType request = requestInfo.Request;

			// Every transmission receives the same transport request object.
			foreach (TransmissionInfo transmissionInfo in transmissions)
			{
				var informationHelper = new ExtraInformationHelper(Handler.Session, transmissionInfo.Transmission);
				informationHelper.FillValuesForDataRequest(request);
			}

			return requestInfo;
		}

		private static void SetTransferDataElement(TransportRequestType transport, object content)
		{
			transport.TransportBody.Items = new object[]
											{
												new DataType1
												{
													Item = new ElementSequenceType { Any = new[] { content } },
												},
											};
		}
	}
}
