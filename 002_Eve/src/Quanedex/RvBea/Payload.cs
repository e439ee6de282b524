/*
 * Recognises rvBEA files and reads or creates them. TryGetInfo loads the bytes as XML and accepts
 * them only when the first Vorlaufsatz holds a Verfahrensmerkmal that names a member of Verfahren.
 * The factory it leads to reads the lead record, the sender data and the remaining top-level
 * elements, handing each of those to Fachdaten.Read. RvBea.ToXmlString writes the file back under
 * an RvBea root. XmlPayload supplies the loading and the trimmed, namespace-blind reading used
 * both here and in Fachdaten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Quanedex.RvBea
{
    /// <summary>
    /// Reads rvBEA replies (XML files of the pension insurance's employer procedures). A file is an
    /// rvBEA file when it holds a lead record (Vorlaufsatz) with a procedure marker (Verfahrensmerkmal).
    /// </summary>
    public static class Payload
    {
        public static bool TryGetInfo(byte[] data, out PayloadInfo info)
        {
            info = null;
            var document = XmlPayload.TryLoad(data);
            var verfahrensmerkmal = document?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Vorlaufsatz")
                ?.Elements().FirstOrDefault(x => x.Name.LocalName == "Verfahrensmerkmal")?.Value.Trim();
            // Parsing ignores case, so "a1s" gives A1S. It also accepts numbers, and IsDefined
            // turns away those without a member, such as "42". An empty or missing marker, or XML
            // that does not load, gives false with info null.
            if (string.IsNullOrEmpty(verfahrensmerkmal) || !Enum.TryParse(verfahrensmerkmal, true, out Verfahren verfahren)
                || !Enum.IsDefined(typeof(Verfahren), verfahren))
                return false;

            // The marker keeps its trimmed original spelling next to the parsed value.
            info = new PayloadInfo(verfahrensmerkmal, verfahren);
            return true;
        }

        public static IRvBeaFactory GetFactory(PayloadInfo info) => info.GetFactory();
    }

    public class PayloadInfo
    {
        internal PayloadInfo(string verfahrensmerkmal, Verfahren verfahren)
        {
            Verfahrensmerkmal = verfahrensmerkmal;
            Verfahren = verfahren;
        }

        public string Verfahrensmerkmal { get; }

        public Verfahren Verfahren { get; }

        /// <summary>
        /// Every procedure gets the same factory.
        /// </summary>
        public IRvBeaFactory GetFactory() => new RvBeaFactory();
    }

    /// <summary>The rvBEA procedures, as their procedure marker (Verfahrensmerkmal) names them.</summary>
    public enum Verfahren
    {
        Rvbea,
        Devlv1,
        Arv,
        Asvfa,
        A1S,
        ArvDe,
        RvaDe,
        Szvdtaev1,
        Szvdtaev2,
    }

    public interface IRvBeaFactory
    {
        IRvBea FromXml(byte[] data);

        /// <summary>A new, empty rvBEA file.</summary>
        IRvBea CreateNew();
    }

    /// <summary>An rvBEA file: its lead record, the data of its sender and its content blocks (Fachdaten).</summary>
    public interface IRvBea
    {
        Vorlaufsatz Vorlaufsatz { get; }

        Kommunikationsdaten Kommunikationsdaten { get; }

        IList<object> Fachdaten { get; }

        /// <summary>The file as XML: lead record, sender data and the content blocks.</summary>
        string ToXmlString(bool indent);
    }

    public class Vorlaufsatz
    {
        public string Verfahrensmerkmal { get; set; }
        public string Absendernummer { get; set; }
        public string Empfaengernummer { get; set; }
        public DateTime Datum_Erstellung { get; set; }
        public string Dateifolgenummer { get; set; }
    }

    public class Kommunikationsdaten
    {
        public string Name_Dateiersteller { get; set; }
    }

    internal class RvBeaFactory : IRvBeaFactory
    {
        public IRvBea FromXml(byte[] data)
        {
            // Bytes that do not load as XML throw FormatException, and a file with no Vorlaufsatz
            // at any depth throws InvalidOperationException from First.
            var document = XmlPayload.TryLoad(data) ?? throw new FormatException("Die rvBEA-Datei ist kein XML-Dokument.");
            var vorlauf = document.Descendants().First(x => x.Name.LocalName == "Vorlaufsatz");
            var kommunikation = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "Kommunikationsdaten");
            // A missing creation date becomes DateTime.MinValue and missing Kommunikationsdaten
            // stay null. The lead record and sender data are searched at any depth, while content
            // blocks are only the root's direct children other than those two, kept in document
            // order.
            return new RvBea
            {
                Vorlaufsatz = new Vorlaufsatz
                {
                    Verfahrensmerkmal = XmlPayload.Value(vorlauf, "Verfahrensmerkmal"),
                    Absendernummer = XmlPayload.Value(vorlauf, "Absendernummer"),
                    Empfaengernummer = XmlPayload.Value(vorlauf, "Empfaengernummer"),
                    Datum_Erstellung = XmlPayload.Date(vorlauf, "Datum_Erstellung") ?? DateTime.MinValue,
                    Dateifolgenummer = XmlPayload.Value(vorlauf, "Dateifolgenummer"),
                },
                Kommunikationsdaten = kommunikation == null ? null
                    : new Kommunikationsdaten { Name_Dateiersteller = XmlPayload.Value(kommunikation, "Name_Dateiersteller") },
                Fachdaten = document.Root.Elements().Where(x => x.Name.LocalName != "Vorlaufsatz" && x.Name.LocalName != "Kommunikationsdaten")
                    .Select(Fachdaten.Read).ToList(),
            };
        }

        /// <summary>
        /// Kommunikationsdaten stays null here, so ToXmlString leaves that element out until it is
        /// set.
        /// </summary>
        public IRvBea CreateNew() => new RvBea { Vorlaufsatz = new Vorlaufsatz(), Fachdaten = new List<object>() };

        private class RvBea : IRvBea
        {
            public Vorlaufsatz Vorlaufsatz { get; set; }
            public Kommunikationsdaten Kommunikationsdaten { get; set; }
            public IList<object> Fachdaten { get; set; }

            public string ToXmlString(bool indent)
            {
                var root = new XElement("RvBea");
                if (Kommunikationsdaten != null)
                    root.Add(new XElement("Kommunikationsdaten", new XElement("Name_Dateiersteller", Kommunikationsdaten.Name_Dateiersteller)));
                root.Add(new XElement("Vorlaufsatz",
                    new XElement("Verfahrensmerkmal", Vorlaufsatz.Verfahrensmerkmal),
                    new XElement("Absendernummer", Vorlaufsatz.Absendernummer),
                    new XElement("Empfaengernummer", Vorlaufsatz.Empfaengernummer),
                    new XElement("Datum_Erstellung", XmlConvert.ToString(Vorlaufsatz.Datum_Erstellung, XmlDateTimeSerializationMode.Unspecified)),
                    new XElement("Dateifolgenummer", Vorlaufsatz.Dateifolgenummer)));
                // Each block must be an XElement or a Fachdaten.Block, or the cast throws
                // InvalidCastException. Blocks are written after the lead record, in list order.
                foreach (var block in Fachdaten)
                    root.Add(block is XElement element ? element : ((Fachdaten.Block)block).Element);

                return root.ToString(indent ? SaveOptions.None : SaveOptions.DisableFormatting);
            }
        }
    }

    /// <summary>Reading helpers shared by the XML payload readers.</summary>
    internal static class XmlPayload
    {
        public static XDocument TryLoad(byte[] data)
        {
            try
            {
                // With DTDs prohibited, a document carrying one throws XmlException and so yields
                // null, like any malformed input.
                using var reader = XmlReader.Create(new MemoryStream(data), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
                return XDocument.Load(reader);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Compares local names only and trims the text; null when the child is absent.
        /// </summary>
        public static string Value(XElement parent, string name) =>
            parent.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim();

        /// <summary>A date or date-time in XML form (2024-03-15 or 2024-03-15T12:00:00).</summary>
        public static DateTime? Date(XElement parent, string name)
        {
            var text = Value(parent, name);
            // Empty or missing text gives null, and text not in XML date form throws
            // FormatException. Unspecified gives a DateTime of Kind Unspecified.
            return string.IsNullOrEmpty(text) ? null : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Unspecified);
        }
    }
}
