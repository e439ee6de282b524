/*
 * Talks eXTra 1.4 with the GKV communication server over HTTP POST. QueryAsync asks for the
 * waiting replies of one procedure and wraps each returned package so that its data is decrypted
 * only when it is read. AcknowledgeAsync confirms the response ids that were taken. Both build a
 * transport request through CreateRequest, serialize it, send it through PostAsync to the address
 * of their step, and first check whether the server answered with an error document instead of a
 * transport response. No state is kept between calls; the certificates passed to QueryAsync live
 * on in the packages it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Eve.Crypt;
using Eve.MeldeDaten;
using Eve.Uebertragung;
using Eve.Uebertragung.ExtraSvMeldung;
using Eve.Uebertragung.Vb;
using ExtraStandard;
using ExtraStandard.Extra14;
using ExtraStandard.GkvKomServer;
using Quanedex.Entities;

namespace Quanedex.Oluemp.KomServer.Extra14.Gkv
{
	/// <summary>What the data request asks the GKV communication server for: a procedure, optionally only the replies of one receiver.</summary>
	public class GkvQueryItem
	{
		/// <summary>
		/// A null receiverId means the query carries only the procedure argument, so replies for
		/// any receiver are asked for.
		/// </summary>
		public GkvQueryItem(EveMeldeDatenVerfahrensKuerzel procedure, string receiverId)
		{
			Procedure = procedure;
			ReceiverId = receiverId;
		}

		public EveMeldeDatenVerfahrensKuerzel Procedure { get; }

		public string ReceiverId { get; }
	}

	/// <summary>The answer to a data request: the flags of the transport and the reply packages.</summary>
	public class GkvQueryResponse
	{
		public GkvQueryResponse(IReadOnlyCollection<ExtraFlag> flags, IReadOnlyCollection<IExtraPackage> packages)
		{
			Flags = flags;
			Packages = packages;
		}

		public IReadOnlyCollection<ExtraFlag> Flags { get; }

		public IReadOnlyCollection<IExtraPackage> Packages { get; }
	}

	/// <summary>
	/// The client of the GKV communication server (eXTra 1.4): asks for the replies waiting for a
	/// sender and acknowledges the ones taken. The address is the setting App/Oluemp/Extra/Uri&lt;step&gt;.
	/// </summary>
	public class GkvKomServer
	{
		/// <summary>
		/// Put as receiver id into the header of every request CreateRequest builds.
		/// </summary>
		public const string ReceiverId = "19878051";

		public async Task<GkvQueryResponse> QueryAsync(AbsenderOnlineversand absender, GkvQueryItem item, IOstcCertificates ostcCertificates, bool test, CancellationToken ct)
		{
			// The procedure's enum name is sent as text, both as the Procedure argument and,
			// below, as the header's procedure.
			var arguments = new List<DataRequestArgumentType> { Argument(ExtraPropertyName.Procedure, item.Procedure.ToString()) };
			if (item.ReceiverId != null)
				arguments.Add(Argument(ExtraPropertyName.ReceiverID, item.ReceiverId));
			var service = new DataRequestType { version = DataRequestTypeVersion.Item3, Query = arguments.ToArray() };
			var request = CreateRequest(absender, item.Procedure.ToString(), ExtraDataType.DataRequest, ExtraScenario.RequestWithResponse, test, service);

			var data = await PostAsync(ExtraSvKonfig.GetUriGkv(ExtraSvStep.QueryResponse), request.Serialize(), ct).ConfigureAwait(false);
			// An error document ends the query here: its flags become the result and the package
			// list is empty, so a failed query is told apart from an empty one only by its Flags.
			if (ExtraStandard.Extra14.ExtraUtilities.TryDeserializeError(data, out var error))
				return new GkvQueryResponse(error.GetFlags().Select(x => x.AsExtraFlag()).ToList(), new IExtraPackage[0]);

			var response = data.Deserialize<TransportResponseType>();
			// A body without items gives an empty list, and items that are not PackageResponseType
			// are skipped.
			var packages = (response.TransportBody?.Items ?? new object[0]).OfType<PackageResponseType>()
				.Select(x => (IExtraPackage)new ExtraPackage(x, ostcCertificates))
				.ToList();
			return new GkvQueryResponse(response.GetReportFlags().Select(x => x.AsExtraFlag()).ToList(), packages);
		}

		public async Task AcknowledgeAsync(AbsenderOnlineversand absender, IList<string> responseIds, CancellationToken ct)
		{
			var service = new ConfirmationOfReceiptType
			{
				PropertySet = new PropertySetType
				{
					name = ExtraPropertySetName.ResponseID,
					type = XSDPrefixedTypeCodes1.xs_String,
					Value = responseIds.Select(x => new ExtraStandard.Extra14.ValueType { Value = x }).ToArray(),
				},
			};
			// Acknowledgements send no procedure and never set the test indicator, whatever the
			// query used.
			var request = CreateRequest(absender, null, ExtraDataType.ConfirmationOfReceipt, ExtraScenario.RequestWithAcknowledgement, false, service);

			var data = await PostAsync(ExtraSvKonfig.GetUriGkv(ExtraSvStep.Acknowledge), request.Serialize(), ct).ConfigureAwait(false);
			// Errors come either from an error document or from the transport response's errors;
			// only these, not its other report flags, make the acknowledgement throw.
			var errors = ExtraStandard.Extra14.ExtraUtilities.TryDeserializeError(data, out var error)
				? error.GetFlags().Select(x => x.AsExtraFlag()).ToList()
				: data.Deserialize<TransportResponseType>().GetErrors().Select(x => x.AsExtraFlag()).ToList();
			if (errors.Count != 0)
				throw new ExtraProtocolException(errors);
		}

		private static DataRequestArgumentType Argument(string property, string value) => new DataRequestArgumentType
		{
			property = property,
			type = XSDPrefixedTypeCodes1.xs_String,
			ItemsElementName = new[] { ItemsChoiceType4.Operand },
			Items = new object[] { new OperandType { Value = value } },
		};

		/// <summary>
		/// Each call makes a new GUID as request id and stamps the local time. test maps to the
		/// Process indicator, otherwise NoTest. The service object becomes the only element inside
		/// the body's data.
		/// </summary>
		private static TransportRequestType CreateRequest(AbsenderOnlineversand absender, string procedure, string dataType, string scenario, bool test, object service) => new TransportRequestType
		{
			version = SupportedVersionsType.Item14,
			profile = ExtraProfile.DeuevGkv14,
			TransportHeader = new TransportRequestHeaderType
			{
				TestIndicator = test ? ExtraTestIndicator.Process : ExtraTestIndicator.NoTest,
				Sender = new SenderType { SenderID = new ClassifiableIDType { Value = absender.Betriebsnummer }, Name = new TextType { Value = absender.Name1 } },
				Receiver = new ReceiverType { ReceiverID = new ClassifiableIDType { Value = ReceiverId } },
				RequestDetails = new RequestDetailsType
				{
					RequestID = new ClassifiableIDType { Value = Guid.NewGuid().ToString() },
					TimeStamp = DateTime.Now,
					TimeStampSpecified = true,
					Application = new ApplicationType { Product = new TextType { Value = ExtraSvKonfig.Product }, Manufacturer = ExtraSvKonfig.Manufacturer },
					Procedure = procedure,
					DataType = dataType,
					Scenario = scenario,
				},
			},
			TransportBody = new TransportRequestBodyType
			{
				Items = new object[] { new DataType1 { Item = new ElementSequenceType { Any = new[] { service } } } },
			},
		};

		private static async Task<byte[]> PostAsync(Uri uri, byte[] data, CancellationToken ct)
		{
			var request = WebRequest.CreateHttp(uri);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			// Cancelling aborts the web request, which ends a pending call with a WebException.
			// Disposing the registration afterwards keeps a later cancel from aborting anything.
			using (ct.Register(request.Abort))
			{
				try
				{
					using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
						await stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
					using (var response = await request.GetResponseAsync().ConfigureAwait(false))
					using (var stream = response.GetResponseStream())
					using (var result = new MemoryStream())
					{
						await stream.CopyToAsync(result).ConfigureAwait(false);
						return result.ToArray();
					}
				}
				catch (WebException ex)
				{
					// Checked first so that an abort caused by the token surfaces as
					// OperationCanceledException. Any other WebException, including one for an
					// HTTP error status, becomes a TransferException with the message HttpVersand
					// derives.
					ct.ThrowIfCancellationRequested();
					throw new TransferException("Der GKV-Kommunikationsserver ist nicht erreichbar: " + HttpVersand.GetMsgFromWebException(ex));
				}
			}
		}

		/// <summary>A reply package; its data is decrypted with the sender's certificates when it is read.</summary>
		private class ExtraPackage : IExtraPackage
		{
			private readonly PackageResponseType _package;
			private readonly IOstcCertificates _certificates;

			public ExtraPackage(PackageResponseType package, IOstcCertificates certificates)
			{
				_package = package;
				_certificates = certificates;
				// Flags are read once here, so PackageHeader must be present; the other properties
				// read the package each time they are asked.
				Flags = package.PackageHeader.GetFlags().Select(x => x.AsExtraFlag()).ToList();
			}

			public IReadOnlyCollection<ExtraFlag> Flags { get; }

			public string ReceiverId => _package.PackageHeader.Receiver?.ReceiverID?.Value;

			public string ResponseId => _package.PackageHeader.ResponseDetails?.ResponseID?.Value;

			/// <summary>
			/// The name of the data container of the first DataSourceType plug-in, or null when
			/// there is none.
			/// </summary>
			public string DataName => (_package.PackagePlugIns?.Any ?? new object[0]).OfType<DataSourceType>().FirstOrDefault()?.DataContainer?.name;

			public string GetResponseData()
			{
				// Only the first Base64 data item is used. It is decrypted on every call with the
				// sender's decryption certificates and then turned into text.
				var data = (_package.PackageBody?.Items ?? new object[0]).OfType<DataType1>().Select(x => x.Item).OfType<Base64CharSequenceType>().FirstOrDefault()?.Value;
				return data == null ? null : EveConvert.GetStringFromByteArray(CryptSv.DecryptMessage(data, _certificates.DecryptionCertificates));
			}
		}
	}
}
