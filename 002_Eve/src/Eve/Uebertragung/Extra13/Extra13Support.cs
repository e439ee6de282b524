/*
 * Wraps an eXTra 1.3 transport response so that its reply messages can be read on demand.
 * DataRequestResult builds one ExtraMessagePackage per MessageResponseType in the transport body,
 * and each package decrypts its own file on first access with the result's certificates.
 * ExtraRequestMessage and ExtraResponseMessage are thin views that read the request ID, response
 * ID and report flags from the message headers; only the response side tolerates missing header
 * parts. Packages and files are cached in fields after the first successful read, so later changes
 * to the response object are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eve.Crypt;
using Eve.MeldeDaten;
using ExtraStandard;
using ExtraStandard.Extra13;
using Quanedex.Entities;

namespace Eve.Uebertragung.Extra13
{
	/// <summary>
	/// The answer of an eXTra 1.3 server to a request. Its messages are read as reply packages of
	/// the given procedure when readPackages is set; their files are decrypted with the certificates.
	/// </summary>
	public class DataRequestResult
	{
		/// <summary>
		/// When false, Packages is always empty, whatever the response carries.
		/// </summary>
		private readonly bool _readPackages;
		private IReadOnlyCollection<ExtraMessagePackage> _packages;

		/// <summary>
		/// Passes an empty certificate collection, which is what DecryptMessage then receives when
		/// a file is read.
		/// </summary>
		public DataRequestResult(DataRequestInfo requestInfo, byte[] responseData, TransportResponseType response, EveMeldeDatenVerfahrensKuerzel verfahren, bool readPackages)
			: this(requestInfo, responseData, response, Array.Empty<X509Certificate2>(), verfahren, readPackages)
		{
		}

		public DataRequestResult(DataRequestInfo requestInfo, byte[] responseData, TransportResponseType response, IReadOnlyCollection<X509Certificate2> decryptionCertificates, EveMeldeDatenVerfahrensKuerzel verfahren, bool readPackages)
		{
			RequestInfo = requestInfo;
			ResponseData = responseData;
			Response = response;
			DecryptionCertificates = decryptionCertificates;
			Verfahren = verfahren;
			_readPackages = readPackages;
		}

		public DataRequestInfo RequestInfo { get; }

		public byte[] ResponseData { get; }

		public TransportResponseType Response { get; }

		public IReadOnlyCollection<X509Certificate2> DecryptionCertificates { get; }

		public EveMeldeDatenVerfahrensKuerzel Verfahren { get; }

		/// <summary>
		/// Built once and cached. It is an empty array when readPackages is off or the body has no
		/// items; otherwise only items of type MessageResponseType are wrapped, in order. For
		/// example, the items [MessageResponseType, other, MessageResponseType] give two packages.
		/// </summary>
		public IReadOnlyCollection<ExtraMessagePackage> Packages =>
			_packages ?? (_packages = !_readPackages || Response?.TransportBody?.Items == null
				? Array.Empty<ExtraMessagePackage>()
				: Response.TransportBody.Items.OfType<MessageResponseType>().Select(x => new ExtraMessagePackage(this, x)).ToList());

		/// <summary>
		/// Not set by the constructors; it stays null until a caller assigns it.
		/// </summary>
		public IReadOnlyCollection<EveDatenSendung> QueriedTransmissions { get; set; }
	}

	/// <summary>
	/// One reply message of an eXTra 1.3 response with its decrypted file.
	/// </summary>
	public class ExtraMessagePackage
	{
		private readonly DataRequestResult _result;
		/// <summary>
		/// Cache for File. It stays null while the message has no base64 data, so the lookup
		/// repeats on every access in that case.
		/// </summary>
		private EveFileInfo _file;

		public ExtraMessagePackage(DataRequestResult result, MessageResponseType message)
		{
			_result = result;
			ExtraPackage = new ExtraResponseMessage(message);
		}

		public ExtraResponseMessage ExtraPackage { get; }

		public TransportResponseType Response => _result.Response;

		public EveMeldeDatenVerfahrensKuerzel Verfahren => _result.Verfahren;

		public EveFileInfo File
		{
			get
			{
				if (_file == null)
				{
					// Data is found only when the body item is a DataType1 that wraps a
					// Base64CharSequenceType; any other shape leaves File null.
					var data = (ExtraPackage.Message.MessageBody?.Item as DataType1)?.Item as Base64CharSequenceType;
					if (data?.Value != null)
						_file = EveFileInfo.FromBytes(CryptSv.DecryptMessage(data.Value, _result.DecryptionCertificates), ExtraPackage.Message.GetDataContainerName());
				}
				return _file;
			}
		}
	}

	/// <summary>A message of an eXTra 1.3 request.</summary>
	public class ExtraRequestMessage
	{
		public ExtraRequestMessage(MessageRequestType message)
		{
			Message = message;
		}

		public MessageRequestType Message { get; }

		/// <summary>
		/// Has no null checks, unlike the response side: a header, request details or ID that is
		/// missing throws NullReferenceException.
		/// </summary>
		public string RequestId => Message.MessageHeader.RequestDetails.RequestID.Value;
	}

	/// <summary>A message of an eXTra 1.3 response: the request it answers, its ID and flags.</summary>
	public class ExtraResponseMessage
	{
		public ExtraResponseMessage(MessageResponseType message)
		{
			Message = message;
		}

		public MessageResponseType Message { get; }

		public string OriginalRequestId => Message.MessageHeader?.RequestDetails?.RequestID?.Value;

		public string ResponseId => Message.MessageHeader?.ResponseDetails?.ResponseID?.Value;

		/// <summary>
		/// A missing flag array becomes an empty one, so Flags never returns null; each FlagType is
		/// converted on enumeration.
		/// </summary>
		public IEnumerable<ExtraFlag> Flags =>
			(Message.MessageHeader?.ResponseDetails?.Report?.Flag ?? new FlagType[0]).Select(x => x.AsExtraFlag());
	}
}
