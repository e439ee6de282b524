/*
 * Sends message files to the DSRV communication server over eXTra 1.4 and builds its data requests
 * and confirmations of receipt. The constructor registers default processing for DSAG and DEÜV
 * replies, and the overrides supply the base class with the DSRV addresses and with the request
 * and acknowledge builders. CreateRequestData packs each message file of a batch into its own
 * package, PKCS#7 encrypted with the DSRV's and the sender's certificates. DsrvMessageDataRequest
 * asks for the replies of one procedure, optionally only those after the lowest recorded delivery
 * response id. DsrvMessageDataAcknowledge confirms fetched replies, and both build their requests
 * through Extra14Requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eve.Crypt;
using Eve.MeldeDaten;
using Eve.Uebertragung.Dsrv.Messages;
using Eve.Uebertragung.Extra14;
using Eve.Uebertragung.ExtraSvMeldung;
using ExtraStandard;
using ExtraStandard.Extra14;
using NHibernate;
using Quanedex.Common;
using Quanedex.Common.OSTC;
using Quanedex.Entities;

namespace Eve.Uebertragung.Dsrv
{
	/// <summary>
	/// The DSRV communication server: one message file per request, encrypted for the DSRV,
	/// over eXTra 1.4. Its addresses are the settings of App/Oluemp/Extra/Dsrv.
	/// </summary>
	public class DsrvExtraTransferMethodHandler : DsrvTransferMethodHandler
	{
		/// <summary>
		/// This name goes into every header and data request; ReceiverID comes from the base class.
		/// </summary>
		public static readonly string ReceiverName = "DSRV";

		public static readonly string Profile = "http://www.extra-standard.de/profile/DEUEVDSRV/1.4";

		public DsrvExtraTransferMethodHandler(ISession session)
			: base(session)
		{
			// DSAG and DEÜV replies are routed to the base class's default processing.
			MessageTypeProcessors[EveMeldeDatenVerfahrensKuerzel.DSAG] = ProcessDefault;
			MessageTypeProcessors[EveMeldeDatenVerfahrensKuerzel.DEUEV] = ProcessDefault;
		}

		/// <summary>
		/// Turns the base class's response-id filter off for this server.
		/// </summary>
		protected override bool ShouldQueryFilterByResponseId => false;

		protected override Uri GetDsrvUri(ExtraSvStep step, bool isTest) => ExtraSvKonfig.GetUri(ExtraSvKonfig.AppIdDsrv, step, isTest);

		protected override DsrvMessageDataRequest CreateDataRequest() => new DsrvMessageDataRequest(Session);

		protected override DsrvMessageDataAcknowledge CreateDataAcknowledge() => new DsrvMessageDataAcknowledge();

		protected override byte[] CreateRequestData(IReadOnlyCollection<TransmissionInfo> transmissionInfos)
		{
			// The first transmission's sender stands for the whole batch and selects both
			// certificates.
			var absender = transmissionInfos.First().Mandant.Absender;
			var store = new OstcCertStore(Session, absender);
			// Without a current receiver certificate nothing can be encrypted, so the request
			// fails here.
			var receiverCert = store.GetCertificate(ReceiverId.FromBnr(ReceiverID))
				?? throw new InvalidOperationException($"Für den Empfänger {ReceiverID} ist kein Zertifikat hinterlegt.");
			// The sender certificate is null when the sender has none with a private key, and it
			// is passed on to EncryptMessage as is.
			var senderCert = store.GetCertificate(SenderId.FromId(absender.Betriebsnummer));
			// A configuration switch marks every package as test processing instead of no test.
			var testIndicator = DConfiguration.SysSendExtraTestMessage ? ExtraTestIndicator.Process : ExtraTestIndicator.NoTest;

			var request = new TransportRequestType
			{
				version = SupportedVersionsType.Item14,
				profile = Profile,
				TransportHeader = Header(absender),
				TransportBody = new TransportRequestBodyType
				{
					Items = transmissionInfos.Select(x =>
					{
						// Each message file becomes its own package with a fresh request id.
						var file = x.File;
						var encrypted = CryptSv.EncryptMessage(file.Data, receiverCert, senderCert);
						// A fresh header is built only for its sender and receiver, and its own
						// request id goes unused.
						var header = Header(absender);
						return (object)new PackageRequestType
						{
							PackageHeader = new PackageRequestHeaderType
							{
								TestIndicator = testIndicator,
								Sender = header.Sender,
								Receiver = header.Receiver,
								RequestDetails = new RequestDetailsType
								{
									RequestID = new ClassifiableIDType { Value = Guid.NewGuid().ToString() },
									TimeStamp = DateTime.Now,
									TimeStampSpecified = true,
									Procedure = file.GetPackageProcedure(),
									DataType = ExtraDataType.Meldung,
									Scenario = ExtraScenario.RequestWithAcknowledgement,
								},
							},
							PackagePlugIns = new AnyPlugInContainerType
							{
								Any = new object[]
								{
									new DataTransformsType
									{
										// One PKCS#7 step is declared with plain and encrypted
										// sizes as byte counts. For example, a 1200-byte file that
										// encrypts to 1800 bytes gives InputData 1200 and
										// OutputData 1800.
										Encryption = new[]
										{
											new EncryptionType
											{
												order = "1",
												Algorithm = new EncryptionAlgorithmType { id = ExtraEncryption.Pkcs7 },
												InputData = new DataType { bytes = file.Data.Length.ToString() },
												OutputData = new DataType { bytes = encrypted.Length.ToString() },
											},
										},
									},
									new DataSourceType
									{
										DataContainer = new DataContainerType
										{
											type = ExtraContainerType.File,
											encoding = "I1",
											name = file.GetMessageId(),
											created = file.Erstellungsdatum,
											createdSpecified = true,
										},
									},
								},
							},
							PackageBody = new PackageRequestBodyType
							{
								Items = new object[] { new DataType1 { Item = new Base64CharSequenceType { Value = encrypted } } },
							},
						};
					}).ToArray(),
				},
			};
			// Returns the serialized transport request.
			return request.Serialize();
		}

		/// <summary>
		/// Each call gives a new GUID request id and a local time stamp. Unlike the DaBPV envelope,
		/// this header sets no data type.
		/// </summary>
		private static TransportRequestHeaderType Header(AbsenderOnlineversand absender) => new TransportRequestHeaderType
		{
			Sender = new SenderType
			{
				SenderID = new ClassifiableIDType { Value = absender.Betriebsnummer },
				Name = new TextType { Value = absender.Name1 },
			},
			Receiver = new ReceiverType
			{
				ReceiverID = new ClassifiableIDType { Value = ReceiverID },
				Name = new TextType { Value = ReceiverName },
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
				Scenario = ExtraScenario.RequestWithAcknowledgement,
			},
		};
	}

	/// <summary>The DSRV transfer method for DEÜV messages to the pension insurance.</summary>
	public class DsrvTransferMethodHandlerFactory : ITransferMethodHandlerFactory
	{
		/// <summary>
		/// KSV and Dsrv are also claimed by the DaBPV factory, which takes only DaBPV messages,
		/// while this factory takes every message type.
		/// </summary>
		public bool CanHandle(EveUebertragungsVerfahren method)
		{
			switch (method)
			{
				case EveUebertragungsVerfahren.Dsrv:
				case EveUebertragungsVerfahren.DEVO:
				case EveUebertragungsVerfahren.Org:
				case EveUebertragungsVerfahren.EveUvSvMeldung:
				case EveUebertragungsVerfahren.EBp:
				case EveUebertragungsVerfahren.EDidEbikuSofortmeldung:
				case EveUebertragungsVerfahren.EDidEbikuSofortmeldungOverExtra:
				case EveUebertragungsVerfahren.KSV:
				case EveUebertragungsVerfahren.XMeldung:
					return true;
				default:
					return false;
			}
		}

		public bool CanProcess(EveMeldeDatenVerfahrensKuerzel messageType) => true;

		public ITransferMethodHandler CreateHandler(EveMain app, ISession session) => new DsrvExtraTransferMethodHandler(session);
	}
}

namespace Eve.Uebertragung.Dsrv.Messages
{
	/// <summary>Data requests to the DSRV communication server.</summary>
	public class DsrvMessageDataRequest
	{
		private readonly ISession _session;

		public DsrvMessageDataRequest(ISession session)
		{
			_session = session;
		}

		/// <summary>
		/// One request for the procedure of the transmissions' replies; with filterByResponseId only
		/// replies after the answer to the transmissions' delivery.
		/// </summary>
		public DataRequestInfo Create(IReadOnlyCollection<TransmissionInfo> transmissionInfos, bool filterByResponseId)
		{
			// The first file's procedure stands for all transmissions, and an empty collection
			// throws.
			var first = transmissionInfos.First();
			var arguments = new List<DataRequestArgumentType>
			{
				new DataRequestArgumentType
				{
					property = ExtraPropertyName.Procedure,
					type = XSDPrefixedTypeCodes1.xs_String,
					ItemsElementName = new[] { ItemsChoiceType4.Operand },
					Items = new object[] { new OperandType { Value = first.File.GetPackageProcedure() } },
				},
			};
			// With the filter set, only replies whose response id is greater than the smallest one
			// recorded when the transmissions' messages were created are requested.
			if (filterByResponseId)
			{
				// Ids that don't parse as long are skipped, and with none left the minimum is 0.
				// For example, "15", "9" and "x" give 9, so the query asks for ids greater than 9.
				var responseId = transmissionInfos
					.SelectMany(x => new ExtraInformationHelper(_session, x.Transmission).GetInformationsForStep(EveExtraInformationStep.MessageCreated))
					.Select(x => long.TryParse(x.SendMessageTransferResponseId, out var id) ? id : (long?)null)
					.Where(x => x != null)
					.DefaultIfEmpty(0)
					.Min();
				arguments.Add(new DataRequestArgumentType
				{
					property = ExtraPropertyName.ResponseID,
					type = XSDPrefixedTypeCodes1.xs_Integer,
					ItemsElementName = new[] { ItemsChoiceType4.GT },
					Items = new object[] { new OperandType { Value = responseId.ToString() } },
				});
			}
			// Builds a version-3 query with the procedure argument and, when filtering, the
			// response-id argument.
			return Create(first.Mandant, new DataRequestType { version = DataRequestTypeVersion.Item3, Query = arguments.ToArray() });
		}

		public DataRequestInfo Create(Mandant mandant, DataRequestType request)
		{
			// Extra14Requests wraps the query with the DSRV receiver id, name and profile.
			return Extra14Requests.CreateDataRequest(mandant, DsrvTransferMethodHandler.ReceiverID, DsrvExtraTransferMethodHandler.ReceiverName, DsrvExtraTransferMethodHandler.Profile, request);
		}
	}

	/// <summary>The confirmation of receipt of fetched replies to the DSRV communication server.</summary>
	public class DsrvMessageDataAcknowledge
	{
		public DataRequestInfo Create(IReadOnlyCollection<EveServerFeedback> ackRequests)
		{
			// The first feedback's Mandant sends the confirmation for every feedback in the batch.
			return Extra14Requests.CreateAcknowledge(ackRequests.First().Mandant, DsrvTransferMethodHandler.ReceiverID, DsrvExtraTransferMethodHandler.ReceiverName, DsrvExtraTransferMethodHandler.Profile, ackRequests);
		}
	}
}
