/*
 * Converts between the data-retrieval Elster model and XML for ELSTER transfers built on
 * EricTransfer. CreateDocument serialises an outgoing request into an XDocument, and ReadDocument
 * rebuilds an Elster object from a response's AntwortText. Both methods share one static
 * XmlSerializer that is built once for the type.
 */
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

using Quanedex.Elster.Eric.Models.Datenabholung.V31;


using NHibernate;

using NLog;

namespace Eve.Uebertragung.ElsterEric
{
	using Elster = Quanedex.Elster.Eric.Models.Datenabholung.V31.Elster;

	public abstract class EricDatenabholungTransfer : EricTransfer
	{
		protected EricDatenabholungTransfer(EveMain eveApp, ISession session, Logger logger, Quanedex.Entities.Mandant mandant) : base(eveApp, session, logger, mandant)
		{
		}

		protected XDocument CreateDocument(Elster request)
		{
			XDocument document;

			using (var stream = new MemoryStream())
			{
				_datenabholungSerializer.Serialize(stream, request);
				// Serialisation leaves the stream positioned at its end, so it must be rewound;
				// otherwise XDocument.Load would find no content to read.
				stream.Position = 0;

				document = XDocument.Load(stream);
			}

			return document;
		}

		protected Elster ReadDocument(ElsterResponse response)
		{
			// Parses the raw response text held in the response's AntwortText property. If that
			// text does not match the Elster model, the serializer throws.
			return (Elster) _datenabholungSerializer.Deserialize(new StringReader(response.AntwortText));
		}

		// Wir haben mehrere Elster-Namespaces -> Wir vermeiden hier bewusst UsingDatenabholung
		private static readonly XmlSerializer _datenabholungSerializer = new XmlSerializer(typeof(Elster));
	}
}
