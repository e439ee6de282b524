using System;
using System.Linq;
using Quanedex.RvBea;

namespace Deuev.eAU
{
    /// <summary>
    /// Reads the header data of an eAU file (XML): the kind of container (the root element's name),
    /// the annual version (the year that the root's version attribute starts with), the sender's and
    /// receiver's numbers, the name of the file's creator, the creation date and the file's sequence
    /// number, wherever they stand in the document (the first occurrence counts).
    /// </summary>
    public class PayloadUtility
    {
        public bool TryGetInfo(byte[] data, out Deuev.Xml.PayloadInfo info)
        {
            info = null;
            var root = XmlPayload.TryLoad(data)?.Root;
            if (root == null)
                return false;

            string Find(string name) => root.DescendantsAndSelf().Select(x => XmlPayload.Value(x, name)).FirstOrDefault(x => x != null);
            var empfaenger = Find("Empfaengernummer");
            if (string.IsNullOrEmpty(empfaenger))
                return false;

            var datum = root.DescendantsAndSelf().Where(x => x.Elements().Any(e => e.Name.LocalName == "Datum_Erstellung"))
                .Select(x => XmlPayload.Date(x, "Datum_Erstellung")).FirstOrDefault();
            var version = (string)root.Attribute("version") ?? string.Empty;
            info = new Deuev.Xml.PayloadInfo
            {
                ContainerType = Enum.TryParse(root.Name.LocalName, out Deuev.Xml.ContainerType type) ? type : Deuev.Xml.ContainerType.Unbekannt,
                Jahresversion = new Deuev.Xml.Jahresversion(version.Length >= 4 && int.TryParse(version.Substring(0, 4), out var jahr) ? jahr : 0),
                Absendernummer = Find("Absendernummer"),
                NameDateiersteller = Find("Name_Dateiersteller"),
                Empfaengernummer = empfaenger,
                DatumErstellung = datum,
                Dateifolgenummer = Find("Dateifolgenummer"),
            };
            return true;
        }
    }
}

namespace Deuev.Xml
{
    /// <summary>The kind of an eAU container: employer to social insurance (AGTOS_V) or the reverse (SVTOAG_V).</summary>
    public enum ContainerType
    {
        Unbekannt = 0,
        AGTOS_V,
        SVTOAG_V,
    }

    /// <summary>The annual version of an eAU layout, for example 2025.</summary>
    public readonly struct Jahresversion : IEquatable<Jahresversion>
    {
        public Jahresversion(int jahr)
        {
            Jahr = jahr;
        }

        public int Jahr { get; }

        public bool Equals(Jahresversion other) => Jahr == other.Jahr;

        public override bool Equals(object obj) => obj is Jahresversion other && Equals(other);

        public override int GetHashCode() => Jahr;
    }

    /// <summary>The header data of an XML-based DEÜV file.</summary>
    public class PayloadInfo
    {
        public ContainerType ContainerType { get; set; }
        public Jahresversion Jahresversion { get; set; }
        public string Absendernummer { get; set; }
        public string NameDateiersteller { get; set; }
        public string Empfaengernummer { get; set; }
        public DateTime? DatumErstellung { get; set; }
        public string Dateifolgenummer { get; set; }
    }
}
