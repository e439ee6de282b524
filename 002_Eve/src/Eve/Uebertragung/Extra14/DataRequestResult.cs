using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eve.Crypt;
using Eve.MeldeDaten;
using ExtraStandard;
using ExtraStandard.Extra14;
using Quanedex.Entities;

namespace Eve.Uebertragung.Extra14
{
	/// <summary>
	/// The answer of an eXTra 1.4 server to a request, with the reply packages it carries; their
	/// files are decrypted with the given certificates.
	/// </summary>
	public class DataRequestResult
	{
		private IReadOnlyCollection<ExtraMessagePackage> _packages;

		public DataRequestResult(DataRequestInfo requestInfo, byte[] responseData, TransportResponseType response)
			: this(requestInfo, responseData, response, Array.Empty<X509Certificate2>())
		{
		}

		public DataRequestResult(DataRequestInfo requestInfo, byte[] responseData, TransportResponseType response, IReadOnlyCollection<X509Certificate2> decryptionCertificates)
		{
			RequestInfo = requestInfo;
			ResponseData = responseData;
			Response = response;
			DecryptionCertificates = decryptionCertificates;
		}

		public DataRequestInfo RequestInfo { get; }

		public byte[] ResponseData { get; }

		public TransportResponseType Response { get; }

		public IReadOnlyCollection<X509Certificate2> DecryptionCertificates { get; }

		public IReadOnlyCollection<ExtraMessagePackage> Packages =>
			_packages ?? (_packages = Response?.TransportBody == null
				? Array.Empty<ExtraMessagePackage>()
				: Response.GetPackages().Select(x => new ExtraMessagePackage(x, DecryptionCertificates) { Result = this }).ToList());

		/// <summary>The transmissions the request asked about, if any.</summary>
		public IReadOnlyCollection<EveDatenSendung> QueriedTransmissions { get; set; }
	}

	/// <summary>
	/// One reply package of an eXTra 1.4 response with its file.
	/// </summary>
	public class ExtraMessagePackage
	{
		private EveFileInfo _file;

		public ExtraMessagePackage(PackageResponseType package, IReadOnlyCollection<X509Certificate2> decryptionCertificates)
		{
			Package = package;
			DecryptionCertificates = decryptionCertificates;
		}

		public PackageResponseType Package { get; }

		/// <summary>The answer the package came with.</summary>
		public DataRequestResult Result { get; internal set; }

		public IReadOnlyCollection<X509Certificate2> DecryptionCertificates { get; }

		/// <summary>The decrypted body, named after the package's data container.</summary>
		public EveFileInfo File
		{
			get
			{
				if (_file == null)
				{
					var data = Package.PackageBody?.Items?.OfType<DataType1>().Select(x => x.Item).OfType<Base64CharSequenceType>().FirstOrDefault()?.Value;
					if (data != null)
						_file = EveFileInfo.FromBytes(CryptSv.DecryptMessage(data, DecryptionCertificates), Package.GetDataContainerName());
				}
				return _file;
			}
		}

		public ExtraMessageId GetMessageId() => new ExtraMessageId(Package.GetDataContainerName());

		public IEnumerable<ExtraFlag> GetFlags() => Package.PackageHeader.GetFlags().Select(x => x.AsExtraFlag());

		/// <summary>The procedure the package names, else that of its file.</summary>
		public EveMeldeDatenVerfahrensKuerzel GetVerfahren()
		{
			var procedure = Package.PackageHeader?.RequestDetails?.Procedure;
			if (!string.IsNullOrEmpty(procedure) && Enum.TryParse(procedure, true, out EveMeldeDatenVerfahrensKuerzel result))
				return result;
			return File?.Verfahren ?? EveMeldeDatenVerfahrensKuerzel.Unbekannt;
		}
	}

	/// <summary>
	/// The names under which a request, its query and the answer are archived.
	/// </summary>
	public class ExtraRequestLogInfo
	{
		public ExtraRequestLogInfo(DataRequestResult result, string folder)
		{
			var details = result.RequestInfo.Request.TransportHeader.RequestDetails;
			RequestId = details.RequestID.Value;
			RequestTimestampUtc = details.TimeStamp.ToUniversalTime();
			BlobNameRequest = $"{folder}/{RequestId}/request.xml";
			BlobNameQuery = $"{folder}/{RequestId}/query.xml";
			BlobNameResponse = $"{folder}/{RequestId}/response.xml";
		}

		public string RequestId { get; }

		public string BlobNameRequest { get; }

		public string BlobNameQuery { get; }

		public string BlobNameResponse { get; }

		public DateTime RequestTimestampUtc { get; }
	}
}
