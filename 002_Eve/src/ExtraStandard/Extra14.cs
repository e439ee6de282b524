/*
 * Maps the eXTra 1.4 request, response and error documents onto classes for XmlSerializer, with
 * the same element, attribute and text rules as the 1.3 set. It differs in that plug-ins may carry
 * Contacts, request bodies may nest Package elements, and a server may answer with an XMLError
 * document in the Error namespace. A request nests from TransportRequestType through header and
 * plug-ins to a body of packages or data, and a response is read back through
 * TransportResponseType. ExtraUtilities collects the flags of a deserialized response or error
 * document and turns them into ExtraFlag values, and TryDeserializeError tests raw bytes for an
 * error document before parsing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

// The eXTra 1.4 documents (GKV communication server, DSRV): the members the transfer handlers use.
namespace ExtraStandard.Extra14
{
	/// <summary>
	/// XmlEnum makes Item14 stand for the text 1.4 in the Transport version attribute.
	/// </summary>
	public enum SupportedVersionsType { [XmlEnum("1.4")] Item14 }

	/// <summary>
	/// Item3 is written and read as 3, the version attribute of DataRequestType.
	/// </summary>
	public enum DataRequestTypeVersion { [XmlEnum("3")] Item3 }

	/// <summary>
	/// Item14 is written as 1.4 on Contacts, but only while ContactsType.versionSpecified is true.
	/// </summary>
	public enum ContactsTypeVersion { [XmlEnum("1.4")] Item14 }

	/// <summary>
	/// Without XmlEnum, the member is written under its own name, MBX; it is the only endpoint
	/// type.
	/// </summary>
	public enum EndpointTypeType { MBX }

	public enum XSDPrefixedTypeCodes1 { [XmlEnum("xs:string")] xs_String, [XmlEnum("xs:integer")] xs_Integer }

	/// <summary>The operators of a data request argument; Operand compares for equality.</summary>
	public enum ItemsChoiceType4 { Operand, GE, GT }

	/// <summary>
	/// XmlText makes Value the element's content; TextType below works the same way.
	/// </summary>
	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class ClassifiableIDType
	{
		[XmlText] public string Value { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class TextType
	{
		[XmlText] public string Value { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class SenderType
	{
		/// <summary>
		/// Untagged properties become child elements in declaration order, SenderID before Name.
		/// </summary>
		public ClassifiableIDType SenderID { get; set; }
		public TextType Name { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class ReceiverType
	{
		public ClassifiableIDType ReceiverID { get; set; }
		public TextType Name { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class ApplicationType
	{
		public TextType Product { get; set; }
		public string Manufacturer { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class RequestDetailsType
	{
		public ClassifiableIDType RequestID { get; set; }
		public DateTime TimeStamp { get; set; }
		/// <summary>
		/// TimeStamp is written only while this is true, and it is set on reading only if the
		/// element was present.
		/// </summary>
		[XmlIgnore] public bool TimeStampSpecified { get; set; }
		public ApplicationType Application { get; set; }
		public string Procedure { get; set; }
		public string DataType { get; set; }
		public string Scenario { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class FlagType
	{
		public ClassifiableIDType Code { get; set; }
		public TextType Text { get; set; }
		/// <summary>
		/// Raw weight text: IsError in ExtraUtilities decides on it, and AsExtraFlag copies it
		/// unchanged.
		/// </summary>
		[XmlAttribute] public string weight { get; set; }
	}

	/// <summary>A flag of an error document.</summary>
	[XmlType(Namespace = ExtraNamespaces.Error)]
	public class FlagType1
	{
		/// <summary>
		/// Same members as FlagType, but a separate class, because XmlType binds a class to one
		/// namespace and these flags belong to XMLError's Error namespace.
		/// </summary>
		public ClassifiableIDType Code { get; set; }
		public TextType Text { get; set; }
		/// <summary>
		/// May be absent in an error document; AsExtraFlag for this type then puts
		/// ExtraFlagWeight.Error in its place.
		/// </summary>
		[XmlAttribute] public string weight { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class ReportType
	{
		/// <summary>
		/// Repeated Flag elements without a wrapper; none present leaves the array null, which
		/// GetReportFlags turns into empty.
		/// </summary>
		[XmlElement("Flag")] public FlagType[] Flag { get; set; }
		[XmlAttribute] public string highestWeight { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class ResponseDetailsType
	{
		public ClassifiableIDType ResponseID { get; set; }
		public DateTime TimeStamp { get; set; }
		[XmlIgnore] public bool TimeStampSpecified { get; set; }
		public ReportType Report { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class Base64CharSequenceType
	{
		/// <summary>
		/// Written as base64 text and decoded back to bytes on reading.
		/// </summary>
		[XmlText(DataType = "base64Binary")] public byte[] Value { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class ElementSequenceType
	{
		/// <summary>
		/// The runtime type of each item picks DataRequest or ConfirmationOfReceipt, both in the
		/// Service namespace.
		/// </summary>
		[XmlElement("DataRequest", typeof(DataRequestType), Namespace = ExtraNamespaces.Service)]
		[XmlElement("ConfirmationOfReceipt", typeof(ConfirmationOfReceiptType), Namespace = ExtraNamespaces.Service)]
		public object[] Any { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class DataType1
	{
		/// <summary>
		/// One body form at a time, Base64CharSequence or ElementSequence, chosen by the object's
		/// type.
		/// </summary>
		[XmlElement("Base64CharSequence", typeof(Base64CharSequenceType))]
		[XmlElement("ElementSequence", typeof(ElementSequenceType))]
		public object Item { get; set; }
	}

	// Plug-ins

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class EndpointType
	{
		/// <summary>
		/// type has no Specified flag and is always written, as MBX; Value is the element's text.
		/// </summary>
		[XmlAttribute] public EndpointTypeType type { get; set; }
		[XmlText] public string Value { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class ContactType
	{
		/// <summary>
		/// Endpoint elements repeat directly under their contact with no wrapper.
		/// </summary>
		[XmlElement("Endpoint")] public EndpointType[] Endpoint { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class ContactsType
	{
		[XmlElement("SenderContact")] public ContactType[] SenderContact { get; set; }
		[XmlAttribute] public ContactsTypeVersion version { get; set; }
		/// <summary>
		/// version goes onto Contacts only while this is true.
		/// </summary>
		[XmlIgnore] public bool versionSpecified { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class DataType
	{
		[XmlAttribute] public string bytes { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class CompressionAlgorithmType
	{
		[XmlAttribute] public string id { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class EncryptionAlgorithmType
	{
		[XmlAttribute] public string id { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class CompressionType
	{
		public CompressionAlgorithmType Algorithm { get; set; }
		public DataType InputData { get; set; }
		public DataType OutputData { get; set; }
		[XmlAttribute] public string order { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class EncryptionType
	{
		public EncryptionAlgorithmType Algorithm { get; set; }
		public DataType InputData { get; set; }
		public DataType OutputData { get; set; }
		[XmlAttribute] public string order { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class DataTransformsType
	{
		/// <summary>
		/// Compression and Encryption repeat as unwrapped sibling elements; a null array writes
		/// none.
		/// </summary>
		[XmlElement("Compression")] public CompressionType[] Compression { get; set; }
		[XmlElement("Encryption")] public EncryptionType[] Encryption { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class DataContainerType
	{
		[XmlAttribute] public string type { get; set; }
		[XmlAttribute] public string name { get; set; }
		[XmlAttribute] public DateTime created { get; set; }
		/// <summary>
		/// created is written only while this is true, and it is set on reading only when the
		/// attribute was present.
		/// </summary>
		[XmlIgnore] public bool createdSpecified { get; set; }
		[XmlAttribute] public string encoding { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.PlugIns)]
	public class DataSourceType
	{
		/// <summary>
		/// In 1.4 the DataSource element has no version attribute, only its DataContainer.
		/// </summary>
		public DataContainerType DataContainer { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Components)]
	public class AnyPlugInContainerType
	{
		/// <summary>
		/// Contacts, DataTransforms and DataSource plug-ins may be mixed; each item's type picks
		/// its element in the PlugIns namespace.
		/// </summary>
		[XmlElement("Contacts", typeof(ContactsType), Namespace = ExtraNamespaces.PlugIns)]
		[XmlElement("DataTransforms", typeof(DataTransformsType), Namespace = ExtraNamespaces.PlugIns)]
		[XmlElement("DataSource", typeof(DataSourceType), Namespace = ExtraNamespaces.PlugIns)]
		public object[] Any { get; set; }
	}

	// Request

	[XmlType(Namespace = ExtraNamespaces.Request)]
	public class TransportRequestHeaderType
	{
		public string TestIndicator { get; set; }
		public SenderType Sender { get; set; }
		public ReceiverType Receiver { get; set; }
		public RequestDetailsType RequestDetails { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Request)]
	public class PackageRequestHeaderType
	{
		/// <summary>
		/// A package carries its own TestIndicator, sender, receiver and request details beside
		/// those of the transport header.
		/// </summary>
		public string TestIndicator { get; set; }
		public SenderType Sender { get; set; }
		public ReceiverType Receiver { get; set; }
		public RequestDetailsType RequestDetails { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Request)]
	public class PackageRequestBodyType
	{
		[XmlElement("Data", typeof(DataType1))] public object[] Items { get; set; }
	}

	/// <summary>
	/// No XmlRoot: this class appears here only as the Package element of TransportRequestBodyType.
	/// </summary>
	[XmlType(Namespace = ExtraNamespaces.Request)]
	public class PackageRequestType : IExtraComponent
	{
		public PackageRequestHeaderType PackageHeader { get; set; }
		public AnyPlugInContainerType PackagePlugIns { get; set; }
		public PackageRequestBodyType PackageBody { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Request)]
	public class TransportRequestBodyType
	{
		/// <summary>
		/// A request body holds Package and Data items, each item's type choosing its element.
		/// </summary>
		[XmlElement("Package", typeof(PackageRequestType))]
		[XmlElement("Data", typeof(DataType1))]
		public object[] Items { get; set; }
	}

	/// <summary>
	/// Request and response share the root name Transport; the namespace decides which class a
	/// document becomes.
	/// </summary>
	[XmlRoot("Transport", Namespace = ExtraNamespaces.Request)]
	[XmlType(Namespace = ExtraNamespaces.Request)]
	public class TransportRequestType
	{
		public TransportRequestHeaderType TransportHeader { get; set; }
		public AnyPlugInContainerType TransportPlugIns { get; set; }
		public TransportRequestBodyType TransportBody { get; set; }
		/// <summary>
		/// version is always written, as 1.4, since it has no Specified flag; a null profile is
		/// left out.
		/// </summary>
		[XmlAttribute] public SupportedVersionsType version { get; set; }
		[XmlAttribute] public string profile { get; set; }
	}

	// Services: data request and confirmation of receipt

	[XmlType(Namespace = ExtraNamespaces.Service)]
	public class OperandType
	{
		[XmlText] public string Value { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Service)]
	public class DataRequestArgumentType
	{
		/// <summary>
		/// All three element names map to OperandType, so the name of each item comes from
		/// ItemsElementName at the same index.
		/// </summary>
		[XmlElement("Operand", typeof(OperandType))]
		[XmlElement("GE", typeof(OperandType))]
		[XmlElement("GT", typeof(OperandType))]
		[XmlChoiceIdentifier("ItemsElementName")]
		public object[] Items { get; set; }
		/// <summary>
		/// Must match Items in length and order, one choice per operand.
		/// </summary>
		[XmlIgnore] public ItemsChoiceType4[] ItemsElementName { get; set; }
		[XmlAttribute] public string property { get; set; }
		/// <summary>
		/// Unlike the 1.3 argument, there is no event attribute here.
		/// </summary>
		[XmlAttribute] public XSDPrefixedTypeCodes1 type { get; set; }
	}

	[XmlRoot("DataRequest", Namespace = ExtraNamespaces.Service)]
	[XmlType(Namespace = ExtraNamespaces.Service)]
	public class DataRequestType
	{
		/// <summary>
		/// Written as a Query wrapper element with one Argument element per entry.
		/// </summary>
		[XmlArrayItem("Argument")] public DataRequestArgumentType[] Query { get; set; }
		[XmlAttribute] public DataRequestTypeVersion version { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Service)]
	public class ListOfDataRequestType
	{
		/// <summary>
		/// DataRequest elements repeat without a wrapper.
		/// </summary>
		[XmlElement("DataRequest")] public DataRequestType[] DataRequest { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Service)]
	public class ValueType
	{
		[XmlText] public string Value { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Service)]
	public class PropertySetType
	{
		/// <summary>
		/// Each entry is its own Value element, whose text comes from ValueType.Value.
		/// </summary>
		[XmlElement("Value")] public ValueType[] Value { get; set; }
		[XmlAttribute] public string name { get; set; }
		[XmlAttribute] public XSDPrefixedTypeCodes1 type { get; set; }
	}

	[XmlRoot("ConfirmationOfReceipt", Namespace = ExtraNamespaces.Service)]
	[XmlType(Namespace = ExtraNamespaces.Service)]
	public class ConfirmationOfReceiptType
	{
		public PropertySetType PropertySet { get; set; }
	}

	// Response

	[XmlType(Namespace = ExtraNamespaces.Response)]
	public class TransportResponseHeaderType
	{
		public SenderType Sender { get; set; }
		public ReceiverType Receiver { get; set; }
		public RequestDetailsType RequestDetails { get; set; }
		/// <summary>
		/// ResponseDetails holds the Report whose flags GetReportFlags and GetErrors read.
		/// </summary>
		public ResponseDetailsType ResponseDetails { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Response)]
	public class PackageResponseHeaderType
	{
		public string TestIndicator { get; set; }
		public SenderType Sender { get; set; }
		public ReceiverType Receiver { get; set; }
		public RequestDetailsType RequestDetails { get; set; }
		public ResponseDetailsType ResponseDetails { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Response)]
	public class PackageResponseBodyType
	{
		[XmlElement("Data", typeof(DataType1))] public object[] Items { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Response)]
	public class PackageResponseType : IExtraComponent
	{
		public PackageResponseHeaderType PackageHeader { get; set; }
		public AnyPlugInContainerType PackagePlugIns { get; set; }
		public PackageResponseBodyType PackageBody { get; set; }
	}

	[XmlType(Namespace = ExtraNamespaces.Response)]
	public class TransportResponseBodyType
	{
		/// <summary>
		/// A 1.4 response body holds Package and Data items; there is no Message element as in 1.3.
		/// </summary>
		[XmlElement("Package", typeof(PackageResponseType))]
		[XmlElement("Data", typeof(DataType1))]
		public object[] Items { get; set; }
	}

	/// <summary>
	/// Root Transport in the Response namespace, telling responses apart from requests of the same
	/// name.
	/// </summary>
	[XmlRoot("Transport", Namespace = ExtraNamespaces.Response)]
	[XmlType(Namespace = ExtraNamespaces.Response)]
	public class TransportResponseType
	{
		public TransportResponseHeaderType TransportHeader { get; set; }
		public AnyPlugInContainerType TransportPlugIns { get; set; }
		public TransportResponseBodyType TransportBody { get; set; }
		[XmlAttribute] public SupportedVersionsType version { get; set; }
		[XmlAttribute] public string profile { get; set; }
	}

	/// <summary>The error document a server sends instead of a response.</summary>
	[XmlRoot("XMLError", Namespace = ExtraNamespaces.Error)]
	[XmlType(Namespace = ExtraNamespaces.Error)]
	public class ExtraErrorType
	{
		/// <summary>
		/// Flags repeat directly under the XMLError root; FlagType1 keeps them in the Error
		/// namespace.
		/// </summary>
		[XmlElement("Flag")] public FlagType1[] Flag { get; set; }
	}

	/// <summary>
	/// Shares its name with the class in the ExtraStandard namespace, so calls to that one below
	/// spell out the full name.
	/// </summary>
	public static class ExtraUtilities
	{
		/// <summary>
		/// Not an extension: used as a method group in the Where filters below; flag must not be
		/// null.
		/// </summary>
		public static bool IsError(FlagType flag) => flag.weight.IsError();

		/// <summary>
		/// A null at any step of the chain yields an empty sequence; all flags are returned, not
		/// only errors.
		/// </summary>
		public static IEnumerable<FlagType> GetReportFlags(this TransportResponseHeaderType header) =>
			header?.ResponseDetails?.Report?.Flag ?? Enumerable.Empty<FlagType>();

		/// <summary>
		/// A null response makes ?. skip the whole chain, so ?? gives empty; a null TransportHeader
		/// reaches the header overload, which handles it.
		/// </summary>
		public static IEnumerable<FlagType> GetReportFlags(this TransportResponseType response) => response?.TransportHeader.GetReportFlags() ?? Enumerable.Empty<FlagType>();

		/// <summary>
		/// Flags of a package header; a null at any step gives empty.
		/// </summary>
		public static IEnumerable<FlagType> GetFlags(this PackageResponseHeaderType header) =>
			header?.ResponseDetails?.Report?.Flag ?? Enumerable.Empty<FlagType>();

		/// <summary>
		/// A null document or a null Flag array gives an empty sequence.
		/// </summary>
		public static IEnumerable<FlagType1> GetFlags(this ExtraErrorType error) => error?.Flag ?? Enumerable.Empty<FlagType1>();

		/// <summary>
		/// Keeps only the report flags IsError accepts; a null header gives an empty result.
		/// </summary>
		public static IEnumerable<FlagType> GetErrors(this TransportResponseHeaderType header) => header.GetReportFlags().Where(IsError);

		/// <summary>The errors of the transport header and of every package.</summary>
		public static IEnumerable<FlagType> GetErrors(this TransportResponseType response) =>
			response.TransportHeader.GetErrors().Concat(
				(response.TransportBody?.Items ?? new object[0]).OfType<PackageResponseType>().SelectMany(x => x.PackageHeader.GetErrors()));

		/// <summary>
		/// The TransportResponseType overload above calls this for each PackageResponseType item;
		/// that overload needs a non-null response and skips Data items, and a package without a
		/// header adds nothing.
		/// </summary>
		public static IEnumerable<FlagType> GetErrors(this PackageResponseHeaderType header) => header.GetFlags().Where(IsError);

		/// <summary>
		/// Code and Text become null when their element is missing; weight passes through as it is,
		/// even when null.
		/// </summary>
		public static ExtraFlag AsExtraFlag(this FlagType flag) =>
			new ExtraFlag { Code = flag.Code?.Value, Text = flag.Text?.Value, Weight = flag.weight };

		/// <summary>
		/// An error document's flag without weight counts as ExtraFlagWeight.Error, unlike the
		/// FlagType overload.
		/// </summary>
		public static ExtraFlag AsExtraFlag(this FlagType1 flag) =>
			new ExtraFlag { Code = flag.Code?.Value, Text = flag.Text?.Value, Weight = flag.weight ?? ExtraFlagWeight.Error };

		/// <summary>True when the data is an eXTra error document instead of a response.</summary>
		public static bool TryDeserializeError(byte[] data, out ExtraErrorType error)
		{
			// error stays null on every false return.
			error = null;
			// Inside this namespace ExtraUtilities means this class, hence the full name.
			// CanDeserialize only checks whether the root element is XMLError in the Error
			// namespace, and null data returns false before any reader is made.
			if (data == null || !ExtraStandard.ExtraUtilities.GetSerializer<ExtraErrorType>().CanDeserialize(System.Xml.XmlReader.Create(new System.IO.MemoryStream(data))))
				return false;
			// The probe used its own stream and reader, so this parse starts again from the
			// beginning of data.
			error = data.Deserialize<ExtraErrorType>();
			return true;
		}
	}
}
