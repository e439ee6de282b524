/*
 * Builds an encrypted euBP data supply for a single client (Mandant). Create first checks that all
 * transmissions share one client and then calls CreateFile. CreateFile builds the transport header
 * and lets CreateMessagePayload serialise one message per transmission. While doing so,
 * CreateMessage checks each payload, resolves the sender name and records the
 * message-to-transmission pair in the EuBpRequestMapping. The concatenated message bytes are
 * encrypted with the OSTC certificates and placed in the transport body, and
 * SetTransferDataMessage describes the steps in the transport plug-ins. Each transmission then
 * fills its values from the finished transport.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using Quanedex.Common;
using Quanedex.Common.OSTC;
using Quanedex.Entities;
using Eve.Crypt;
using Eve.MeldeDaten.EuBp;
using Eve.Uebertragung.Extra13;
using Eve.Uebertragung.ExtraSvMeldung;

using ExtraStandard;
using ExtraStandard.EuBP;
using ExtraStandard.EuBP.Extra13.Validation;
using ExtraStandard.Extra13;
using ExtraStandard.Validation;

using NHibernate.Linq;

namespace Eve.Uebertragung.EuBp.Messages
{
	/// <summary>
	/// Eine Datenlieferung (DSNE) an den euBP-Komserver.
	/// </summary>
	public class EuBpMessageDataSupply : IEuBpMessage
	{
		public EuBpMessageDataSupply(EuBpTransferMethodHandler handler)
		{
			Handler = handler;
		}

		public EuBpTransferMethodHandler Handler { get; }

		/// <summary>
		/// Verschlüsselt die Meldung.
		/// </summary>
		/// <param name="absender">Der Absender.</param>
		/// <param name="data">Die inhaltlichen Daten.</param>
		/// <param name="targetId">Die Betriebsnummer des Empfängers (Krankenkasse).</param>
		/// <returns>Die verschlüsselten Daten.</returns>
		private byte[] Encrypt(AbsenderOnlineversand absender, byte[] data, string targetId)
		{
			// The certificate store is opened for the sending Absender. It supplies two
			// certificates: the receiver's, looked up by its Betriebsnummer, and the sender's own,
			// looked up by the Absender's Betriebsnummer.
			var  store      = new OstcCertStore(Handler.Session, absender);
			var  cert       = store.GetCertificate(ReceiverId.FromBnr(targetId));
			var  sender     = store.GetCertificate(SenderId.FromId(absender.Betriebsnummer));

			return CryptSv.EncryptMessage(data, cert, sender);
		}

		/// <summary>
		/// Turns one transmission into a message request. It rejects files that are not euBP
		/// payloads and files addressed to any receiver other than
		/// EuBpTransferMethodHandler.ReceiverID.
		/// </summary>
		private MessageRequestType CreateMessage(AbsenderOnlineversand absender, TransmissionInfo transmissionInfo, EuBpRequestMapping requestMapping)
		{
			var payload = transmissionInfo.File as EuBpPayloadInfo;

			if (payload == null)
			{
				throw new System.InvalidOperationException("Es wurde versucht, eine Nicht-euBP-Meldung an den euBP-Komserver zu schicken.");
			}

			if (payload.EmpfaengerBetriebsnummer != EuBpTransferMethodHandler.ReceiverID)
			{
				throw new System.InvalidOperationException("Die Betriebsnummer im Kommunikationssatz (" + payload.EmpfaengerBetriebsnummer + ") stimmt nicht mit " +
														   "der für euBP zuständigen Betriebsnummer (" + EuBpTransferMethodHandler.ReceiverID +
														   ") überein.");
			}

			string bbnrvu = payload.VerursacherBetriebsnummer;

			// The name belonging to the causing Betriebsnummer is looked up first among
			// Betriebsstaette entities and then among Firma entities. If neither has a match, or
			// the match has a null Name1, the call throws.
			string name = Handler.Session.Query<Quanedex.Entities.Betriebsstaette>().FirstOrDefault(x => x.Betriebsnummer == bbnrvu)?.Name1
						  ?? Handler.Session.Query<Quanedex.Entities.Firma>().FirstOrDefault(x => x.Betriebsnummer == bbnrvu)?.Name1;

			if (name == null)
			{
				throw new System.InvalidOperationException("Der Name des euBP-Verursachers konnte nicht geladen werden. Die zugehörige " +
														   "Betriebsnummer ist " + bbnrvu + " (weder eine Betriebsstätte, noch eine " +
														   "Firma, ist dieser Nummer zugeordnet).");
			}

			byte[] fileData = payload.Data;

			// The data source plug-in names the container after the payload's message id and
			// stamps it with the payload's creation date. It also carries the encoding code "I1".
			var dataSource = new DataSourceType
							 {
								 version = DataSourceTypeVersion.Item10,
								 versionSpecified = true,
								 DataContainer = new DataContainerType
												 {
													 type = ExtraContainerType.File,
													 name = payload.GetMessageId(),
													 created = payload.Erstellungsdatum,
													 createdSpecified = true,
													 encoding = "I1",
												 },
							 };

			var message = new MessageRequestType();
			message.MessageHeader = new MessageRequestHeaderType
									{
										Sender = new SenderType
												 {
													 SenderID = new ClassifiableIDType
																{
																	Value = payload.VerursacherBetriebsnummer,
																},
													 Name = new TextType
															{
																Value = name,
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
																			 Value = EuBpRequestId.Generate(transmissionInfo.Transmission.EveDatenSendungId),
																		 },
															 TimeStamp = payload.Erstellungsdatum,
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
															 DataType = ExtraStandard.EuBP.ExtraDataType.EuBPLohnGehalt,
															 Scenario = ExtraScenario.RequestWithAcknowledgement,
														 },
									};
			// The plug-in container holds only the data source built above. The body carries the
			// unencrypted payload bytes as Base64 content.
			message.MessagePlugIns = new AnyPlugInContainerType
									 {
										 Items = new object[]
												 {
													 dataSource,
												 },
									 };

			message.MessageBody = new MessageRequestBodyType
								  {
									  Item = new DataType1
											 {
												 Item = new Base64CharSequenceType
														{
															Value = fileData,
														},
											 },
								  };

			// Records which transmission this message belongs to, so the mapping can later tie
			// message-level replies back to the transmission. The RequestID above is derived from
			// the transmission's EveDatenSendungId.
			requestMapping.Add(new ExtraRequestMessage(message), transmissionInfo.Transmission);
			return message;
		}

		/// <summary>
		/// Serialises all messages one after another into a single buffer. The result is a run of
		/// MessageRequest elements with no XML declarations in between.
		/// </summary>
		private byte[] CreateMessagePayload(AbsenderOnlineversand absender, IEnumerable<TransmissionInfo> transmissionInfos, EuBpRequestMapping requestMapping)
		{
			var settings = new XmlWriterSettings
						   {
							   OmitXmlDeclaration = true,
							   Encoding = ExtraUtilities.DefaultExtraEncoding,
						   };
			var serializer = ExtraUtilities.GetSerializer<MessageRequestType>();

			using (var stream = new MemoryStream())
			{
				// Select is lazy, so each CreateMessage call, including its mapping entry, runs
				// just before its own serialisation, in input order.
				foreach (var message in transmissionInfos.Select(x => CreateMessage(absender, x, requestMapping)))
				{
					// A new XmlWriter per message lets every element start a fresh document on the
					// shared stream. Since XmlWriterSettings.CloseOutput defaults to false,
					// disposing the writer flushes its content but leaves the stream open for the
					// next message.
					using (var writer = XmlWriter.Create(stream, settings))
					{
						serializer.Serialize(writer, message, ExtraUtilities.CreateSerializerNamespaces());
					}
				}

				return stream.ToArray();
			}
		}

		public TransportRequestType CreateFile(AbsenderOnlineversand absender, IEnumerable<TransmissionInfo> transmissionInfos, EuBpRequestMapping requestMapping)
		{
			// The test indicator comes from the system setting SysSendExtraTestMessage: Process
			// when it is set, NoTest otherwise.
			string testIndicator = DConfiguration.SysSendExtraTestMessage ? ExtraTestIndicator.Process : ExtraTestIndicator.NoTest;

			var transport = new TransportRequestType
							{
								version = SupportedVersionsType.Item13,
								profile = EuBpConstants.Profile,

								TransportHeader = new TransportRequestHeaderType
												  {
													  TestIndicator = testIndicator,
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
																						   Value = System.Guid.NewGuid().ToString(),
																					   },
																		   TimeStamp = System.DateTime.Now,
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
																		   DataType = ExtraStandard.EuBP.ExtraDataType.EuBPLohnGehalt,
																		   Scenario = ExtraScenario.RequestWithAcknowledgement,
																	   },
												  },
								TransportPlugIns = new AnyPlugInContainerType(),
								TransportBody = new TransportRequestBodyType(),
							};

			// The messages are serialised first, which fills requestMapping. The same plaintext is
			// then encrypted for the euBP receiver. Both byte arrays go on to
			// SetTransferDataMessage, because the plug-ins report the size of each.
			byte[] messagePayload = CreateMessagePayload(absender, transmissionInfos, requestMapping);
			byte[] encryptedPayload = Encrypt(absender, messagePayload, EuBpTransferMethodHandler.ReceiverID);

			SetTransferDataMessage(absender, transport, messagePayload, encryptedPayload);

			return transport;
		}

		/// <summary>
		/// An empty collection passes the Mandant check with a count of 0. It then fails at First
		/// with an InvalidOperationException.
		/// </summary>
		public TransportRequestType Create(IReadOnlyCollection<TransmissionInfo> transmissionInfos, EuBpRequestMapping requestMapping)
		{
			// Uses the Mandant type's equality to decide whether all transmissions belong to one
			// client. Two or more distinct clients raise a TransferProtocolException before
			// anything is built.
			if (transmissionInfos.Select(x => x.Mandant).Distinct().Count() > 1)
			{
				throw new TransferProtocolException("Es dürfen nur Daten für einen Mandanten auf einmal versandt werden.");
			}

			Mandant mandant = transmissionInfos.Select(x => x.Mandant).First();

			TransportRequestType transport = CreateFile(mandant.Absender, transmissionInfos, requestMapping);

			// Each transmission fills its values from the same finished transport, after
			// encryption and plug-in setup are complete.
			foreach (TransmissionInfo transmissionInfo in transmissionInfos)
			{
				var informationHelper = new ExtraInformationHelper(Handler.Session, transmissionInfo.Transmission);
				informationHelper.FillValuesForDataSupply(transport);
			}

			return transport;
		}

		/// <summary>
		/// The transport body is replaced by the encrypted bytes alone. The plug-in list is built
		/// from the default plug-ins plus one DataTransforms entry.
		/// </summary>
		private static void SetTransferDataMessage(AbsenderOnlineversand absender, TransportRequestType transport, byte[] content, byte[] encryptedContent)
		{
			transport.TransportBody.Items = new object[]
											{
												new TransformedDataType
												{
													Value = encryptedContent,
												},
											};

			var plugIns = new List<object>();
			plugIns.AddRange(CreateDefaultTransportPlugins(absender));
			plugIns.Add(
				new DataTransformsType
				{
					Compression = new[]
								  {
									  new CompressionType
									  {
										  // Step 1 is a compression step with algorithm None, and
										  // its input size is the plaintext length. For a
										  // 1200-byte payload this writes "1200".
										  order = "1",
										  Algorithm = new CompressionAlgorithmType
													  {
														  id = ExtraCompression.None,
													  },
										  InputData = new DataType
													  {
														  bytes = content.Length.ToString(),
													  },
									  },
								  },

					Encryption = new[]
								 {
									 new EncryptionType
									 {
										 // Step 2 is PKCS#7 encryption, and its output size is the
										 // encrypted length. A 1800-byte ciphertext gives "1800".
										 order = "2",
										 Algorithm = new EncryptionAlgorithmType
													 {
														 id = ExtraEncryption.Pkcs7,
													 },
										 OutputData = new DataType
													  {
														  bytes = encryptedContent.Length.ToString(),
													  },
									 },
								 },
				}
			);

			transport.TransportPlugIns.Items = plugIns.ToArray();
		}

		/// <summary>
		/// Returns a new empty list, so TransportPlugIns ends up holding only the DataTransforms
		/// entry.
		/// </summary>
		private static List<object> CreateDefaultTransportPlugins(AbsenderOnlineversand absender)
		{
			var    plugIns = new List<object>();
			return plugIns;
		}
	}
}
