/*
 * Turns the content blocks of an rvBEA file into typed objects for the abstractions declared here,
 * matching elements by local name so that namespaces do not matter. Read dispatches on the block's
 * element name, and small helpers read nested parts through the trimmed text and date readers of
 * XmlPayload. Missing child elements give null values, empty arrays or empty helper objects rather
 * than errors, while bad Base64 or dates throw FormatException. Every typed top-level block keeps
 * the element it came from, and RvBea.ToXmlString writes that element back, so changes to a
 * block's properties do not reach the written XML.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Quanedex.RvBea.A1.Abstractions;
using Quanedex.RvBea.Abstractions;
using Quanedex.RvBea.Bea.Abstractions;
using Quanedex.RvBea.DaBPV.Abstractions;
using Quanedex.RvBea.WertelisteAG.Abstractions;

namespace Quanedex.RvBea.Abstractions
{
    /// <summary>The processing result of a file: its text and the records the checks rejected.</summary>
    public interface IVerarbeitungsergebnis
    {
        /// <summary>
        /// The trimmed text of the Ergebnistext child, or null when it is absent.
        /// </summary>
        string Ergebnistext { get; }

        /// <summary>
        /// One entry per direct Datensatzabweisung_Kernpruefung child, in document order; empty
        /// when there are none.
        /// </summary>
        IVerarbeitungsergebnisDatensatzabweisungKernpruefung[] Datensatzabweisungen { get; }
    }

    /// <summary>A record rejected by the core checks, with its error codes.</summary>
    public interface IVerarbeitungsergebnisDatensatzabweisungKernpruefung
    {
        string Datensatz_ID { get; }

        /// <summary>
        /// Empty when the rejection has no Fehlercode children; a missing number or text stays
        /// null.
        /// </summary>
        Fehlercode[] Fehlercode { get; }
    }

    public class Fehlercode
    {
        public string Fehlernummer { get; set; }
        public string Fehlertext { get; set; }
    }
}

namespace Quanedex.RvBea.A1.Abstractions
{
    public class AngabenArbeitgeber
    {
        /// <summary>The record id of the employer's application the reply answers.</summary>
        public string Datensatz_ID_Ursprungsmeldung { get; set; }
    }

    public class GruendeAblehnung
    {
        public string Ablehnungsgrund { get; set; }
    }

    /// <summary>An approved A1 certificate with its documents (PDF).</summary>
    public interface IA1Bewilligung
    {
        AngabenArbeitgeber Angaben_Arbeitgeber { get; }
        /// <summary>
        /// One decoded document per Bescheinigung_PDF_V2 element, or an empty array when there are
        /// none.
        /// </summary>
        byte[][] Bescheinigung_PDF_V2 { get; }
        string Hinweistext { get; }
    }

    /// <summary>A refused A1 application with its documents (PDF) and the reason.</summary>
    public interface IA1Ablehnung
    {
        AngabenArbeitgeber Angaben_Arbeitgeber { get; }
        byte[][] Bescheinigung_PDF { get; }
        GruendeAblehnung Gruende_Ablehnung { get; }
    }
}

namespace Quanedex.RvBea.WertelisteAG.Abstractions
{
    /// <summary>A value list for the employer (the values the receiving office accepts).</summary>
    public interface IWertelisteAG
    {
        /// <summary>
        /// The Werteliste_AG element itself, unparsed.
        /// </summary>
        XElement Inhalt { get; }
    }
}

namespace Quanedex.RvBea.Bea.Abstractions
{
    public class Steuerungsdaten
    {
        /// <summary>The company number of the employer the request is for.</summary>
        public string Bbnrvu { get; set; }

        /// <summary>The reason of the request (for example GML57, ZUZA, ELFE, BEEG).</summary>
        public string Anfgr { get; set; }
    }

    /// <summary>A request of the pension insurance for data of an employer.</summary>
    public interface IAnforderung
    {
        /// <summary>
        /// Not null after reading: a missing Steuerungsdaten element gives an instance whose values
        /// are null.
        /// </summary>
        Steuerungsdaten Steuerungsdaten { get; }
    }
}

namespace Quanedex.RvBea.DaBPV.Abstractions
{
    public class Kunde
    {
        public string Kundennummer { get; set; }
        public string Ordnungsbegriff { get; set; }
    }

    public class KinderAb
    {
        public DateTime? AbDatum { get; set; }
        /// <summary>
        /// Null when Anzahl is missing or is not a whole number: "2" gives 2, while "2,5" gives
        /// null.
        /// </summary>
        public int? Anzahl { get; set; }
    }

    /// <summary>The answer to a request for a person's parental status and children (DaBPV).</summary>
    public interface IAntwort
    {
        string MessageId { get; }
        string MessageIdRef { get; }
        DateTime? DatumAnfrage { get; }
        DateTime? DatumAntwort { get; }
        DateTime? ElternEigenschaftAb { get; }
        /// <summary>
        /// Not null after reading: a missing Kunde element gives one with null fields.
        /// </summary>
        Kunde Kunde { get; }
        string IdNr { get; }
        KinderAb[] Kinder { get; }
    }

    /// <summary>The notice that the data of a request are no longer kept up to date (DaBPV).</summary>
    public interface IKuendigungsMitteilung
    {
        string MessageId { get; }
        string MessageIdRef { get; }
        DateTime? DatumAnfrage { get; }
        DateTime? DatumAntwort { get; }
        Kunde Kunde { get; }
        string IdNr { get; }
    }
}

namespace Quanedex.RvBea
{
    /// <summary>
    /// Reads the content blocks of an rvBEA reply by their element name: A1_Bewilligung, A1_Ablehnung,
    /// Werteliste_AG, Verarbeitungsergebnis, Anforderung, DaBPV_Antwort, DaBPV_Kuendigung; any other
    /// block stays an XML element. Documents are Base64, dates in XML form. Each block keeps its element.
    /// </summary>
    internal static class Fachdaten
    {
        /// <summary>
        /// Only typed blocks get their element attached; for an unknown name, Create has already
        /// returned the element itself.
        /// </summary>
        public static object Read(XElement element)
        {
            var block = Create(element);
            if (block is Block known)
                known.Element = element;
            return block;
        }

        private static object Create(XElement element)
        {
            // Names are compared by local name and case-sensitively. Any name not listed falls to
            // default and comes back unchanged, so the caller's list mixes typed blocks and
            // XElements.
            switch (element.Name.LocalName)
            {
                case "Anforderung":
                    return new Anforderung
                    {
                        Steuerungsdaten = Child(element, "Steuerungsdaten") is { } steuerung
                            ? new Steuerungsdaten { Bbnrvu = XmlPayload.Value(steuerung, "Bbnrvu"), Anfgr = XmlPayload.Value(steuerung, "Anfgr") }
                            : new Steuerungsdaten(),
                    };
                case "DaBPV_Antwort":
                    // Only direct Kinder children are read. Each gives a KinderAb whose missing
                    // date or non-numeric Anzahl becomes null, and a date not in XML form throws
                    // FormatException.
                    return new Antwort
                    {
                        MessageId = XmlPayload.Value(element, "MessageId"),
                        MessageIdRef = XmlPayload.Value(element, "MessageIdRef"),
                        DatumAnfrage = XmlPayload.Date(element, "DatumAnfrage"),
                        DatumAntwort = XmlPayload.Date(element, "DatumAntwort"),
                        ElternEigenschaftAb = XmlPayload.Date(element, "ElternEigenschaftAb"),
                        Kunde = Kunde(element),
                        IdNr = XmlPayload.Value(element, "IdNr"),
                        Kinder = element.Elements().Where(x => x.Name.LocalName == "Kinder")
                            .Select(x => new KinderAb { AbDatum = XmlPayload.Date(x, "AbDatum"), Anzahl = int.TryParse(XmlPayload.Value(x, "Anzahl"), out var n) ? n : (int?)null })
                            .ToArray(),
                    };
                case "DaBPV_Kuendigung":
                    return new Kuendigung
                    {
                        MessageId = XmlPayload.Value(element, "MessageId"),
                        MessageIdRef = XmlPayload.Value(element, "MessageIdRef"),
                        DatumAnfrage = XmlPayload.Date(element, "DatumAnfrage"),
                        DatumAntwort = XmlPayload.Date(element, "DatumAntwort"),
                        Kunde = Kunde(element),
                        IdNr = XmlPayload.Value(element, "IdNr"),
                    };
                case "A1_Bewilligung":
                    return new A1Bewilligung
                    {
                        Angaben_Arbeitgeber = Arbeitgeber(element),
                        Bescheinigung_PDF_V2 = Documents(element, "Bescheinigung_PDF_V2"),
                        Hinweistext = XmlPayload.Value(element, "Hinweistext"),
                    };
                // A missing Gruende_Ablehnung still gives a GruendeAblehnung object, only with a
                // null reason.
                case "A1_Ablehnung":
                    return new A1Ablehnung
                    {
                        Angaben_Arbeitgeber = Arbeitgeber(element),
                        Bescheinigung_PDF = Documents(element, "Bescheinigung_PDF"),
                        Gruende_Ablehnung = new GruendeAblehnung
                        {
                            Ablehnungsgrund = Child(element, "Gruende_Ablehnung") is { } gruende ? XmlPayload.Value(gruende, "Ablehnungsgrund") : null,
                        },
                    };
                case "Werteliste_AG":
                    // The element serves both as the content and as the kept element.
                    return new WertelisteAg { Inhalt = element };
                case "Verarbeitungsergebnis":
                    // Rejections and their Fehlercode entries are read from direct children only.
                    // The nested Abweisung objects get no Element, since Read attaches one to the
                    // top-level block alone.
                    return new Verarbeitungsergebnis
                    {
                        Ergebnistext = XmlPayload.Value(element, "Ergebnistext"),
                        Datensatzabweisungen = element.Elements().Where(x => x.Name.LocalName == "Datensatzabweisung_Kernpruefung")
                            .Select(x => (IVerarbeitungsergebnisDatensatzabweisungKernpruefung)new Abweisung
                            {
                                Datensatz_ID = XmlPayload.Value(x, "Datensatz_ID"),
                                Fehlercode = x.Elements().Where(f => f.Name.LocalName == "Fehlercode")
                                    .Select(f => new Fehlercode { Fehlernummer = XmlPayload.Value(f, "Fehlernummer"), Fehlertext = XmlPayload.Value(f, "Fehlertext") })
                                    .ToArray(),
                            }).ToArray(),
                    };
                default:
                    return element;
            }
        }

        /// <summary>
        /// The first direct child with that local name, or null; later duplicates are ignored.
        /// </summary>
        private static XElement Child(XElement parent, string name) => parent.Elements().FirstOrDefault(x => x.Name.LocalName == name);

        private static Kunde Kunde(XElement element) => Child(element, "Kunde") is { } kunde
            ? new Kunde { Kundennummer = XmlPayload.Value(kunde, "Kundennummer"), Ordnungsbegriff = XmlPayload.Value(kunde, "Ordnungsbegriff") }
            : new Kunde();

        /// <summary>A content block read from its element, written back as that element.</summary>
        internal abstract class Block
        {
            /// <summary>
            /// Set by Read right after the block is made, and written by ToXmlString in place of
            /// the properties.
            /// </summary>
            public XElement Element { get; set; }
        }

        private class Anforderung : Block, IAnforderung
        {
            public Steuerungsdaten Steuerungsdaten { get; set; }
        }

        private class Antwort : Block, IAntwort
        {
            public string MessageId { get; set; }
            public string MessageIdRef { get; set; }
            public DateTime? DatumAnfrage { get; set; }
            public DateTime? DatumAntwort { get; set; }
            public DateTime? ElternEigenschaftAb { get; set; }
            public Kunde Kunde { get; set; }
            public string IdNr { get; set; }
            public KinderAb[] Kinder { get; set; }
        }

        private class Kuendigung : Block, IKuendigungsMitteilung
        {
            public string MessageId { get; set; }
            public string MessageIdRef { get; set; }
            public DateTime? DatumAnfrage { get; set; }
            public DateTime? DatumAntwort { get; set; }
            public Kunde Kunde { get; set; }
            public string IdNr { get; set; }
        }

        /// <summary>
        /// Always returns an object; the id is null when Angaben_Arbeitgeber is missing.
        /// </summary>
        private static AngabenArbeitgeber Arbeitgeber(XElement element) => new AngabenArbeitgeber
        {
            Datensatz_ID_Ursprungsmeldung = Child(element, "Angaben_Arbeitgeber") is { } ag ? XmlPayload.Value(ag, "Datensatz_ID_Ursprungsmeldung") : null,
        };

        /// <summary>
        /// Each matching child is one document: its text is trimmed and decoded from Base64, and
        /// text that is not Base64 throws FormatException. For example, two Bescheinigung_PDF
        /// elements give an array of two byte arrays.
        /// </summary>
        private static byte[][] Documents(XElement element, string name) =>
            element.Elements().Where(x => x.Name.LocalName == name).Select(x => Convert.FromBase64String(x.Value.Trim())).ToArray();

        private class A1Bewilligung : Block, IA1Bewilligung
        {
            public AngabenArbeitgeber Angaben_Arbeitgeber { get; set; }
            public byte[][] Bescheinigung_PDF_V2 { get; set; }
            public string Hinweistext { get; set; }
        }

        private class A1Ablehnung : Block, IA1Ablehnung
        {
            public AngabenArbeitgeber Angaben_Arbeitgeber { get; set; }
            public byte[][] Bescheinigung_PDF { get; set; }
            public GruendeAblehnung Gruende_Ablehnung { get; set; }
        }

        private class WertelisteAg : Block, IWertelisteAG
        {
            public XElement Inhalt { get; set; }
        }

        private class Verarbeitungsergebnis : Block, IVerarbeitungsergebnis
        {
            public string Ergebnistext { get; set; }
            public IVerarbeitungsergebnisDatensatzabweisungKernpruefung[] Datensatzabweisungen { get; set; }
        }

        private class Abweisung : Block, IVerarbeitungsergebnisDatensatzabweisungKernpruefung
        {
            public string Datensatz_ID { get; set; }
            public Fehlercode[] Fehlercode { get; set; }
        }
    }
}
