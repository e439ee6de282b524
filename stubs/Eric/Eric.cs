// Stand-in for the managed wrapper of ERiC, the tax administration's native ELSTER library: starts a
// processing for one rule set ("LStA_<year>" or "ElsterLohn"), checks the structure and the required
// fields of the document it is given and, when sending, answers as the ELSTER server would from that
// document. No native library and no server are involved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Quanedex.Elster.Eric
{
    public static class Eric
    {
        public static EricBearbeitung StarteBearbeitung(string datenartVersion) => new EricBearbeitung(datenartVersion);
    }

    /// <summary>
    /// One processing of ERiC for a rule set (data type and version).
    /// </summary>
    public sealed class EricBearbeitung : IDisposable
    {
        internal static readonly XNamespace Ns = "http://www.elster.de/elsterxml/schema/v11";

        private static readonly Regex LStA = new Regex(@"^LStA_(\d{4})$");

        private readonly int? _jahr;
        private bool _disposed;

        internal EricBearbeitung(string datenartVersion)
        {
            var match = LStA.Match(datenartVersion ?? string.Empty);
            if (match.Success)
                _jahr = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (datenartVersion != "ElsterLohn" && datenartVersion != Datenabholung)
                throw new NotSupportedException($"Unbekannte Datenart/Version '{datenartVersion}'.");

            DatenartVersion = datenartVersion;
        }

        /// <summary>
        /// The rule set of a data fetch: it returns the protocols of the sender not fetched yet.
        /// </summary>
        public const string Datenabholung = "Datenabholung";

        public string DatenartVersion { get; }

        public Bearbeitung.Validierung Validierung(XDocument document) => new Bearbeitung.Validierung(this, document);

        public Bearbeitung.Versand Versand(XDocument document, EricCryptoParameter cryptoParameter) => new Bearbeitung.Versand(this, document, cryptoParameter);

        public void Dispose() => _disposed = true;

        /// <summary>
        /// Only the TransferHeader, the headers of the Nutzdatenblock elements and, for an LStA
        /// rule set, a few fields of the Lohnsteueranmeldung are checked here, unlike ERiC, which
        /// checks the whole document against the schema and the plausibility rules of the rule set.
        /// </summary>
        internal EricBearbeiteVorgang Pruefe(XDocument document)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(EricBearbeitung));

            var items = new List<object>();
            void Fehler(string feld, string regel, string text) =>
                items.Add(new FehlerRegelpruefungTyp { Feldidentifikator = feld, RegelName = regel, Text = text });

            var elster = document.Root;
            if (elster == null || elster.Name != Ns + "Elster")
            {
                Fehler("Elster", "Struktur", "Das Dokument ist kein ELSTER-Dokument (Element Elster im Namensraum " + Ns.NamespaceName + " erwartet).");
                return new EricBearbeiteVorgang(items);
            }

            var header = elster.Element(Ns + "TransferHeader");
            if (header == null)
                Fehler("TransferHeader", "Pflichtfeld", "Der TransferHeader fehlt.");
            else
            {
                foreach (var name in new[] { "Verfahren", "DatenArt", "Vorgang", "HerstellerID" })
                {
                    if (string.IsNullOrWhiteSpace((string)header.Element(Ns + name)))
                        Fehler("TransferHeader/" + name, "Pflichtfeld", $"Das Feld {name} fehlt im TransferHeader.");
                }

                var testmerker = (string)header.Element(Ns + "Testmerker");
                if (!string.IsNullOrWhiteSpace(testmerker) && testmerker.Trim() != "000000000")
                    items.Add(new HinweisTyp { Feldidentifikator = "TransferHeader/Testmerker", RegelName = "Testmerker", Text = $"Testfall (Testmerker {testmerker.Trim()}): die Daten werden nicht verarbeitet." });

                var erwartet = _jahr.HasValue ? ("DatenArt", "LStA") : ("Verfahren", "ElsterLohn");
                var wert = (string)header.Element(Ns + erwartet.Item1);
                if (!string.IsNullOrWhiteSpace(wert) && wert.Trim() != erwartet.Item2)
                    Fehler("TransferHeader/" + erwartet.Item1, "Datenart", $"{erwartet.Item1} '{wert.Trim()}' passt nicht zu {DatenartVersion}.");
            }

            var bloecke = elster.Element(Ns + "DatenTeil")?.Elements(Ns + "Nutzdatenblock").ToList() ?? new List<XElement>();
            if (bloecke.Count == 0)
                Fehler("DatenTeil/Nutzdatenblock", "Pflichtfeld", "Das Dokument enthält keinen Nutzdatenblock.");

            for (var i = 0; i < bloecke.Count; i++)
            {
                var pfad = $"Nutzdatenblock[{i + 1}]";
                var nutzdatenHeader = bloecke[i].Element(Ns + "NutzdatenHeader");
                if (nutzdatenHeader == null)
                    Fehler(pfad + "/NutzdatenHeader", "Pflichtfeld", "Der NutzdatenHeader fehlt.");
                else if (string.IsNullOrWhiteSpace((string)nutzdatenHeader.Element(Ns + "NutzdatenTicket")))
                    Fehler(pfad + "/NutzdatenHeader/NutzdatenTicket", "Pflichtfeld", "Das NutzdatenTicket fehlt.");

                var nutzdaten = bloecke[i].Element(Ns + "Nutzdaten");
                if (nutzdaten == null || !nutzdaten.HasElements)
                    Fehler(pfad + "/Nutzdaten", "Pflichtfeld", "Die Nutzdaten fehlen.");
                else if (_jahr.HasValue)
                    PruefeAnmeldung(nutzdaten, pfad + "/Nutzdaten", _jahr.Value, Fehler);
            }

            if (!items.OfType<FehlerRegelpruefungTyp>().Any())
                items.Insert(0, new ErfolgTyp());

            return new EricBearbeiteVorgang(items);
        }

        private static void PruefeAnmeldung(XElement nutzdaten, string pfad, int jahr, Action<string, string, string> fehler)
        {
            var anmeldung = nutzdaten.Element(Ns + "Anmeldungssteuern");
            if (anmeldung == null)
            {
                fehler(pfad + "/Anmeldungssteuern", "Pflichtfeld", "Das Element Anmeldungssteuern fehlt.");
                return;
            }

            pfad += "/Anmeldungssteuern";
            if ((string)anmeldung.Attribute("art") != "LStA")
                fehler(pfad + "/@art", "Datenart", "Das Attribut art muss 'LStA' sein.");

            var version = (string)anmeldung.Attribute("version") ?? string.Empty;
            if (!version.StartsWith(jahr.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                fehler(pfad + "/@version", "Version", $"Die Version '{version}' passt nicht zum Jahr {jahr}.");

            if (!IstDatum((string)anmeldung.Element(Ns + "Erstellungsdatum")))
                fehler(pfad + "/Erstellungsdatum", "Pflichtfeld", "Das Erstellungsdatum fehlt oder ist kein Datum (JJJJMMTT).");

            if (string.IsNullOrWhiteSpace((string)anmeldung.Element(Ns + "DatenLieferant")?.Element(Ns + "Name")))
                fehler(pfad + "/DatenLieferant/Name", "Pflichtfeld", "Der Name des Datenlieferanten fehlt.");

            var lsta = anmeldung.Element(Ns + "Steuerfall")?.Element(Ns + "Lohnsteueranmeldung");
            if (lsta == null)
            {
                fehler(pfad + "/Steuerfall/Lohnsteueranmeldung", "Pflichtfeld", "Die Lohnsteueranmeldung fehlt.");
                return;
            }

            pfad += "/Steuerfall/Lohnsteueranmeldung";
            if ((string)lsta.Element(Ns + "Jahr") != jahr.ToString(CultureInfo.InvariantCulture))
                fehler(pfad + "/Jahr", "Zeitraum", $"Das Jahr der Anmeldung muss {jahr} sein.");

            var zeitraum = (string)lsta.Element(Ns + "Zeitraum") ?? string.Empty;
            if (!Regex.IsMatch(zeitraum, "^(0[1-9]|1[0-2]|4[1-4]|19)$"))
                fehler(pfad + "/Zeitraum", "Zeitraum", $"Der Zeitraum '{zeitraum}' ist ungültig (01-12, 41-44 oder 19).");

            if (!Regex.IsMatch((string)lsta.Element(Ns + "Steuernummer") ?? string.Empty, @"^\d{13}$"))
                fehler(pfad + "/Steuernummer", "Steuernummer", "Die Steuernummer muss aus 13 Ziffern bestehen.");

            foreach (var kz in lsta.Elements().Where(x => Regex.IsMatch(x.Name.LocalName, @"^Kz\d\d$")))
            {
                if (!Regex.IsMatch(kz.Value.Trim(), @"^-?\d+(,\d{1,2})?$"))
                    fehler(pfad + "/" + kz.Name.LocalName, "Betrag", $"Der Wert '{kz.Value}' von {kz.Name.LocalName} ist kein Betrag.");
            }
        }

        private static bool IstDatum(string value) =>
            DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }
}
