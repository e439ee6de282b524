using System;
using System.Linq;
using Quanedex.RvBea;

namespace Deuev.eAU
{
    /// <summary>
    /// Reads the header data of an eAU reply (XML): the sender's and receiver's numbers, the name of
    /// the file's creator, the creation date and the file's sequence number, wherever they stand in
    /// the document (the first occurrence counts).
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
            info = new Deuev.Xml.PayloadInfo
            {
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
    /// <summary>The header data of an XML-based DEÜV file.</summary>
    public class PayloadInfo
    {
        public string Absendernummer { get; set; }
        public string NameDateiersteller { get; set; }
        public string Empfaengernummer { get; set; }
        public DateTime? DatumErstellung { get; set; }
        public string Dateifolgenummer { get; set; }
    }
}
