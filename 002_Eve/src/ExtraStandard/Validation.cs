/*
 * Checks a serialized eXTra document before it is sent, using LINQ to XML rather than the
 * serializer classes. Validate parses the bytes and picks a check from the root element together
 * with the configured message type. Any gap raises InvalidDataException naming the first missing
 * part. The Transport check goes through the virtual ValidateTransport, which GkvExtraValidator
 * extends with per-package checks, while DrvExtraValidator and EuBPValidator keep the base
 * behaviour.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ExtraStandard.Validation
{
	/// <summary>
	/// Request accepts a Transport or DataRequest root, and AcknowledgeProcessingResultQuery
	/// accepts only ConfirmationOfReceipt. The other three members accept only Transport.
	/// </summary>
	public enum ExtraMessageType
	{
		Request,
		Transport,
		SupplyData,
		AcknowledgeProcessingResult,
		AcknowledgeProcessingResultQuery,
	}

	public enum ExtraTransportDirection
	{
		Null,
		Send,
		Request,
	}

	/// <summary>
	/// Checks an eXTra document before it is sent: the root element that the message type calls for
	/// and the identifying parts that every eXTra server needs (sender, receiver, request ID, body).
	/// </summary>
	public class ExtraValidator
	{
		/// <summary>
		/// Roots are matched by full name, so a Transport root in the response namespace falls
		/// through to the mismatch error.
		/// </summary>
		private static readonly XNamespace Req = ExtraNamespaces.Request;
		private static readonly XNamespace Srv = ExtraNamespaces.Service;

		public ExtraValidator(ExtraMessageType messageType, ExtraTransportDirection direction, bool lenient)
		{
			MessageType = messageType;
			Direction = direction;
			Lenient = lenient;
		}

		public ExtraMessageType MessageType { get; }
		public ExtraTransportDirection Direction { get; }

		/// <summary>When set, the sender and receiver names may be missing.</summary>
		public bool Lenient { get; }

		/// <summary>
		/// data must not be null. Malformed XML, an empty array included, surfaces as
		/// InvalidDataException like the missing parts do.
		/// </summary>
		public void Validate(byte[] data)
		{
			XDocument doc;
			try
			{
				using (var stream = new MemoryStream(data))
					doc = XDocument.Load(stream);
			}
			catch (XmlException ex)
			{
				throw new InvalidDataException("Das eXTra-Dokument ist kein gültiges XML: " + ex.Message, ex);
			}

			var root = doc.Root;
			// A DataRequest needs a property attribute on each Argument. A missing Query fails
			// through the null from ?., but a Query without Arguments passes, since All is true on
			// an empty sequence. A ConfirmationOfReceipt needs at least one Value. For example, a
			// DataRequest root with MessageType Transport matches no branch and reaches the final
			// throw.
			if (root.Name == Req + "Transport" && MessageType != ExtraMessageType.AcknowledgeProcessingResultQuery)
				ValidateTransport(root);
			else if (root.Name == Srv + "DataRequest" && MessageType == ExtraMessageType.Request)
				Require(root.Element(Srv + "Query")?.Elements(Srv + "Argument").All(x => x.Attribute("property") != null), "DataRequest/Query/Argument");
			else if (root.Name == Srv + "ConfirmationOfReceipt" && MessageType == ExtraMessageType.AcknowledgeProcessingResultQuery)
				Require(root.Element(Srv + "PropertySet")?.Elements(Srv + "Value").Any(), "ConfirmationOfReceipt/PropertySet/Value");
			else
				throw new InvalidDataException($"Das Wurzelelement {root.Name.LocalName} passt nicht zur Nachricht {MessageType}.");
		}

		/// <summary>
		/// An override should call the base first, because GkvExtraValidator reads TransportBody
		/// without a null check and relies on the base having thrown already.
		/// </summary>
		protected virtual void ValidateTransport(XElement transport)
		{
			// Only presence and non-blank text are checked; the version value itself is not
			// compared.
			Require(transport.Attribute("version")?.Value, "Transport/@version");
			var header = transport.Element(Req + "TransportHeader");
			ValidateHeader(header, "TransportHeader");
			var body = transport.Element(Req + "TransportBody");
			// Any child element counts, whether Package or Data; an empty or missing TransportBody
			// fails.
			Require(body?.Elements().Any(), "TransportBody");
		}

		/// <summary>
		/// The children are found by local name through El, so their namespace does not matter. The
		/// header element itself is looked up by the caller in the request namespace.
		/// </summary>
		protected void ValidateHeader(XElement header, string name)
		{
			Require(header != null, name);
			Require(El(El(header, "Sender"), "SenderID")?.Value, name + "/Sender/SenderID");
			Require(El(El(header, "Receiver"), "ReceiverID")?.Value, name + "/Receiver/ReceiverID");
			// Lenient drops only the two Name checks; the IDs and RequestID stay mandatory.
			if (!Lenient)
			{
				Require(El(El(header, "Sender"), "Name")?.Value, name + "/Sender/Name");
				Require(El(El(header, "Receiver"), "Name")?.Value, name + "/Receiver/Name");
			}
			Require(El(El(header, "RequestDetails"), "RequestID")?.Value, name + "/RequestDetails/RequestID");
		}

		/// <summary>The child element of that local name, whichever eXTra namespace it is written in.</summary>
		protected static XElement El(XElement parent, string localName) => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == localName);

		/// <summary>
		/// Null, empty and whitespace-only text all count as missing.
		/// </summary>
		protected static void Require(string value, string part) => Require(!string.IsNullOrWhiteSpace(value), part);

		/// <summary>
		/// The parameter is nullable so that a ?. chain stopped at a missing element yields null
		/// and fails just as false does.
		/// </summary>
		protected static void Require(bool? present, string part)
		{
			if (present != true)
				throw new InvalidDataException($"Im eXTra-Dokument fehlt {part}.");
		}
	}
}

namespace ExtraStandard.GkvKomServer
{
	public static class ExtraProfile
	{
		public const string DeuevGkv14 = "http://www.extra-standard.de/profile/DEUEVGKV/1.4";
	}
}

namespace ExtraStandard.GkvKomServer.Validation.Extra14
{
	using ExtraStandard.Validation;

	/// <summary>
	/// The GKV communication server takes one package per file: each needs its own header and a body.
	/// </summary>
	public class GkvExtraValidator : ExtraValidator
	{
		private static readonly XNamespace Req = ExtraNamespaces.Request;

		public GkvExtraValidator(ExtraMessageType messageType, ExtraTransportDirection direction, bool lenient)
			: base(messageType, direction, lenient)
		{
		}

		protected override void ValidateTransport(XElement transport)
		{
			base.ValidateTransport(transport);
			// Only Package children are walked, so bare Data entries skip these checks. Each
			// PackageHeader must pass the same checks as the transport header.
			foreach (var package in transport.Element(Req + "TransportBody").Elements(Req + "Package"))
			{
				ValidateHeader(package.Element(Req + "PackageHeader"), "PackageHeader");
				Require(package.Element(Req + "PackageBody")?.Elements().Any(), "PackageBody");
			}
		}
	}
}

namespace ExtraStandard.DrvKomServer.Extra14
{
	/// <summary>The error document of the DSRV communication server.</summary>
	[XmlRoot("XMLError", Namespace = ExtraNamespaces.Error)]
	[XmlType(Namespace = ExtraNamespaces.Error)]
	public class XmlErrorType
	{
		[XmlElement("Flag")] public ExtraStandard.Extra14.FlagType1[] Flag { get; set; }
	}
}

namespace ExtraStandard.DrvKomServer.Validation.Extra14
{
	using ExtraStandard.Validation;

	/// <summary>
	/// Adds no checks of its own and validates exactly as ExtraValidator does.
	/// </summary>
	public class DrvExtraValidator : ExtraValidator
	{
		public DrvExtraValidator(ExtraMessageType messageType, ExtraTransportDirection direction, bool lenient)
			: base(messageType, direction, lenient)
		{
		}
	}
}

namespace ExtraStandard.EuBP
{
	public static class ExtraDataType
	{
		public const string EuBPLohnGehalt = "http://www.extra-standard.de/datatype/EUBP/LohnGehalt";
		public const string EuBPPruefergebnisPdf = "http://www.extra-standard.de/datatype/EUBP/PruefergebnisPdf";
		public const string EuBPDataPdf = "http://www.extra-standard.de/datatype/EUBP/DataPdf";
		public const string EuBPDataTxt = "http://www.extra-standard.de/datatype/EUBP/DataTxt";
		public const string EuBPDataBinary = "http://www.extra-standard.de/datatype/EUBP/DataBinary";
		public const string EuBPDataOther = "http://www.extra-standard.de/datatype/EUBP/DataOther";
	}

	public static class ExtraTransportProcedure
	{
		public const string EuBP = "http://www.extra-standard.de/procedures/EUBP";
	}

	public static class ExtraReceiverName
	{
		public const string EuBP = "DRV euBP";
	}
}

namespace ExtraStandard.EuBP.Extra13.Validation
{
	using ExtraStandard.Validation;

	/// <summary>
	/// Adds no checks of its own and validates exactly as ExtraValidator does.
	/// </summary>
	public class EuBPValidator : ExtraValidator
	{
		public EuBPValidator(ExtraMessageType messageType, ExtraTransportDirection direction, bool lenient)
			: base(messageType, direction, lenient)
		{
		}
	}
}
