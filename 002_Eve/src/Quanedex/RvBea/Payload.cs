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
            if (string.IsNullOrEmpty(verfahrensmerkmal))
                return false;

            info = new PayloadInfo(verfahrensmerkmal);
            return true;
        }

        public static IRvBeaFactory GetFactory(PayloadInfo info) => info.GetFactory();
    }

    public class PayloadInfo
    {
        internal PayloadInfo(string verfahrensmerkmal)
        {
            Verfahrensmerkmal = verfahrensmerkmal;
        }

        public string Verfahrensmerkmal { get; }

        public IRvBeaFactory GetFactory() => new RvBeaFactory();
    }

    public interface IRvBeaFactory
    {
        IRvBea FromXml(byte[] data);
    }

    /// <summary>An rvBEA file: its lead record, the data of its sender and its content blocks (Fachdaten).</summary>
    public interface IRvBea
    {
        Vorlaufsatz Vorlaufsatz { get; }

        Kommunikationsdaten Kommunikationsdaten { get; }

        IList<object> Fachdaten { get; }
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
            var document = XmlPayload.TryLoad(data) ?? throw new FormatException("Die rvBEA-Datei ist kein XML-Dokument.");
            var vorlauf = document.Descendants().First(x => x.Name.LocalName == "Vorlaufsatz");
            var kommunikation = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "Kommunikationsdaten");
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

        private class RvBea : IRvBea
        {
            public Vorlaufsatz Vorlaufsatz { get; set; }
            public Kommunikationsdaten Kommunikationsdaten { get; set; }
            public IList<object> Fachdaten { get; set; }
        }
    }

    /// <summary>Reading helpers shared by the XML payload readers.</summary>
    internal static class XmlPayload
    {
        public static XDocument TryLoad(byte[] data)
        {
            try
            {
                using var reader = XmlReader.Create(new MemoryStream(data), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
                return XDocument.Load(reader);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        public static string Value(XElement parent, string name) =>
            parent.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim();

        /// <summary>A date or date-time in XML form (2024-03-15 or 2024-03-15T12:00:00).</summary>
        public static DateTime? Date(XElement parent, string name)
        {
            var text = Value(parent, name);
            return string.IsNullOrEmpty(text) ? null : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Unspecified);
        }
    }
}
