/*
 * Holds the namespace and URI constants shared by the eXTra document classes, and turns documents
 * into bytes and back. Serialize and Deserialize both get their XmlSerializer through
 * GetSerializer, which builds one per document type and caches it for the process in a thread-safe
 * dictionary. Serialize writes indented UTF-8 without a byte-order mark and binds the fixed
 * prefixes from CreateSerializerNamespaces.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ExtraStandard
{
	/// <summary>
	/// The XML namespaces of the eXTra standard (versions 1.x share them).
	/// </summary>
	public static class ExtraNamespaces
	{
		public const string Request = "http://www.extra-standard.de/namespace/request/1";
		public const string Response = "http://www.extra-standard.de/namespace/response/1";
		public const string Components = "http://www.extra-standard.de/namespace/components/1";
		public const string PlugIns = "http://www.extra-standard.de/namespace/plugins/1";
		public const string Service = "http://www.extra-standard.de/namespace/service/1";
		public const string Message = "http://www.extra-standard.de/namespace/message/1";
		public const string Error = "http://www.extra-standard.de/namespace/error/1";
	}

	/// <summary>
	/// Marks the parts of an eXTra document that a transport body may carry.
	/// </summary>
	public interface IExtraComponent
	{
	}

	/// <summary>
	/// A flag (message) of an eXTra response, independent of the eXTra version.
	/// </summary>
	public class ExtraFlag
	{
		public string Code { get; set; }
		public string Text { get; set; }
		public string Weight { get; set; }

		/// <summary>
		/// Weight is left out of the text; a flag with Code E1 and Text X prints as "E1: X", and
		/// null parts print as empty.
		/// </summary>
		public override string ToString() => $"{Code}: {Text}";
	}

	public static class ExtraFlagWeight
	{
		public const string Info = "http://www.extra-standard.de/weight/INFO";
		public const string Warning = "http://www.extra-standard.de/weight/WARNING";
		/// <summary>
		/// IsError compares against this constant by exact ordinal equality, so any difference in
		/// case or whitespace makes a flag count as no error.
		/// </summary>
		public const string Error = "http://www.extra-standard.de/weight/ERROR";
	}

	public static class ExtraDataType
	{
		public const string Meldung = "http://www.extra-standard.de/datatype/Meldung";
		public const string DataRequest = "http://www.extra-standard.de/datatype/DataRequest";
		public const string ConfirmationOfReceipt = "http://www.extra-standard.de/datatype/ConfirmationOfReceipt";
	}

	public static class ExtraScenario
	{
		public const string RequestWithAcknowledgement = "http://www.extra-standard.de/scenario/request-with-acknowledgement";
		public const string RequestWithResponse = "http://www.extra-standard.de/scenario/request-with-response";
	}

	public static class ExtraTestIndicator
	{
		public const string NoTest = "http://www.extra-standard.de/test/NONE";
		public const string Process = "http://www.extra-standard.de/test/PROCESS";
	}

	public static class ExtraCompression
	{
		public const string None = "http://www.extra-standard.de/transforms/compression/NONE";
	}

	public static class ExtraEncryption
	{
		public const string Pkcs7 = "http://www.extra-standard.de/transforms/encryption/PKCS7";
	}

	public static class ExtraContainerType
	{
		public const string File = "http://www.extra-standard.de/container/FILE";
	}

	public static class ExtraPropertyName
	{
		public const string SenderID = "http://www.extra-standard.de/property/SenderID";
		public const string ReceiverID = "http://www.extra-standard.de/property/ReceiverID";
		public const string Procedure = "http://www.extra-standard.de/property/Procedure";
		public const string ResponseID = "http://www.extra-standard.de/property/ResponseID";
	}

	public static class ExtraPropertySetName
	{
		public const string ResponseID = "http://www.extra-standard.de/property/ResponseID";
	}

	/// <summary>
	/// Serialisation of the eXTra documents.
	/// </summary>
	public static class ExtraUtilities
	{
		/// <summary>
		/// Building an XmlSerializer is costly, so one instance per type is kept and shared by all
		/// threads.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, XmlSerializer> Serializers = new ConcurrentDictionary<Type, XmlSerializer>();

		/// <summary>
		/// false suppresses the byte-order mark, so Serialize output begins directly with the XML
		/// declaration.
		/// </summary>
		public static Encoding DefaultExtraEncoding { get; } = new UTF8Encoding(false);

		/// <summary>
		/// GetOrAdd may run the factory more than once on concurrent first use, but only one
		/// instance is stored, and that instance is returned afterwards.
		/// </summary>
		public static XmlSerializer GetSerializer<T>() => Serializers.GetOrAdd(typeof(T), t => new XmlSerializer(t));

		/// <summary>
		/// A new instance is built on each call. The fixed prefixes make elements appear as
		/// xreq:Transport rather than under generated prefixes.
		/// </summary>
		public static XmlSerializerNamespaces CreateSerializerNamespaces()
		{
			var ns = new XmlSerializerNamespaces();
			ns.Add("xreq", ExtraNamespaces.Request);
			ns.Add("xres", ExtraNamespaces.Response);
			ns.Add("xcpt", ExtraNamespaces.Components);
			ns.Add("xplg", ExtraNamespaces.PlugIns);
			ns.Add("xsrv", ExtraNamespaces.Service);
			ns.Add("xmsg", ExtraNamespaces.Message);
			ns.Add("xerr", ExtraNamespaces.Error);
			return ns;
		}

		/// <summary>
		/// The serializer is chosen by the static type T, not the runtime type, so T must be the
		/// document's root class. The writer is disposed before ToArray so that its buffered output
		/// reaches the stream.
		/// </summary>
		public static byte[] Serialize<T>(this T document)
		{
			var settings = new XmlWriterSettings { Encoding = DefaultExtraEncoding, Indent = true };
			using (var stream = new MemoryStream())
			{
				using (var writer = XmlWriter.Create(stream, settings))
				{
					GetSerializer<T>().Serialize(writer, document, CreateSerializerNamespaces());
				}
				return stream.ToArray();
			}
		}

		/// <summary>
		/// data must not be null. A root that does not match T's XmlRoot makes the serializer throw
		/// InvalidOperationException.
		/// </summary>
		public static T Deserialize<T>(this byte[] data)
		{
			using (var stream = new MemoryStream(data))
			{
				return (T)GetSerializer<T>().Deserialize(stream);
			}
		}

		public static bool IsError(this string weight) => weight == ExtraFlagWeight.Error;
	}
}
