using System;
using System.Linq;
using System.Xml.Linq;
using Quanedex.RvBea.A1.Abstractions;
using Quanedex.RvBea.Abstractions;
using Quanedex.RvBea.WertelisteAG.Abstractions;

namespace Quanedex.RvBea.Abstractions
{
    /// <summary>The processing result of a file: its text and the records the checks rejected.</summary>
    public interface IVerarbeitungsergebnis
    {
        string Ergebnistext { get; }

        IVerarbeitungsergebnisDatensatzabweisungKernpruefung[] Datensatzabweisungen { get; }
    }

    /// <summary>A record rejected by the core checks, with its error codes.</summary>
    public interface IVerarbeitungsergebnisDatensatzabweisungKernpruefung
    {
        string Datensatz_ID { get; }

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
        XElement Inhalt { get; }
    }
}

namespace Quanedex.RvBea
{
    /// <summary>
    /// Reads the content blocks of an rvBEA reply by their element name: A1_Bewilligung, A1_Ablehnung,
    /// Werteliste_AG, Verarbeitungsergebnis; any other block stays an XML element. Documents are Base64.
    /// </summary>
    internal static class Fachdaten
    {
        public static object Read(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "A1_Bewilligung":
                    return new A1Bewilligung
                    {
                        Angaben_Arbeitgeber = Arbeitgeber(element),
                        Bescheinigung_PDF_V2 = Documents(element, "Bescheinigung_PDF_V2"),
                        Hinweistext = XmlPayload.Value(element, "Hinweistext"),
                    };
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
                    return new WertelisteAg { Inhalt = element };
                case "Verarbeitungsergebnis":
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

        private static XElement Child(XElement parent, string name) => parent.Elements().FirstOrDefault(x => x.Name.LocalName == name);

        private static AngabenArbeitgeber Arbeitgeber(XElement element) => new AngabenArbeitgeber
        {
            Datensatz_ID_Ursprungsmeldung = Child(element, "Angaben_Arbeitgeber") is { } ag ? XmlPayload.Value(ag, "Datensatz_ID_Ursprungsmeldung") : null,
        };

        private static byte[][] Documents(XElement element, string name) =>
            element.Elements().Where(x => x.Name.LocalName == name).Select(x => Convert.FromBase64String(x.Value.Trim())).ToArray();

        private class A1Bewilligung : IA1Bewilligung
        {
            public AngabenArbeitgeber Angaben_Arbeitgeber { get; set; }
            public byte[][] Bescheinigung_PDF_V2 { get; set; }
            public string Hinweistext { get; set; }
        }

        private class A1Ablehnung : IA1Ablehnung
        {
            public AngabenArbeitgeber Angaben_Arbeitgeber { get; set; }
            public byte[][] Bescheinigung_PDF { get; set; }
            public GruendeAblehnung Gruende_Ablehnung { get; set; }
        }

        private class WertelisteAg : IWertelisteAG
        {
            public XElement Inhalt { get; set; }
        }

        private class Verarbeitungsergebnis : IVerarbeitungsergebnis
        {
            public string Ergebnistext { get; set; }
            public IVerarbeitungsergebnisDatensatzabweisungKernpruefung[] Datensatzabweisungen { get; set; }
        }

        private class Abweisung : IVerarbeitungsergebnisDatensatzabweisungKernpruefung
        {
            public string Datensatz_ID { get; set; }
            public Fehlercode[] Fehlercode { get; set; }
        }
    }
}
