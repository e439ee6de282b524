// Stand-in for the processing steps of ERiC's managed wrapper (ELSTER, the tax administration's
// library): a check of a document, and a send whose server answer is made here from the document
// given (transfer ticket, return code 0 per block) when the check finds no rule error. The answers
// sent wait, as on the ELSTER server, until a data fetch (Datenabholung) of the same sender (the
// certificate's subject) returns them once: one file each in <folder>/senders/<subject>/, where the
// folder is QUANEDEX_ERIC_FOLDER or, when that is not set, Quanedex.Elster.Eric in the user's local
// application data, so that a later program run finds them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Quanedex.Elster.Eric.Bearbeitung
{
    public class Validierung
    {
        private readonly EricBearbeitung _bearbeitung;
        private readonly XDocument _document;

        internal Validierung(EricBearbeitung bearbeitung, XDocument document)
        {
            _bearbeitung = bearbeitung;
            _document = document;
        }

        public EricBearbeiteVorgang Ausfuehren() => _bearbeitung.Pruefe(_document);
    }

    public class Versand
    {
        internal const string PruefFehler = "610301200";

        private readonly EricBearbeitung _bearbeitung;
        private readonly XDocument _document;
        private readonly EricCryptoParameter _cryptoParameter;

        internal Versand(EricBearbeitung bearbeitung, XDocument document, EricCryptoParameter cryptoParameter)
        {
            _bearbeitung = bearbeitung;
            _document = document;
            _cryptoParameter = cryptoParameter ?? throw new ArgumentNullException(nameof(cryptoParameter), "Für den authentifizierten Versand ist ein Zertifikat nötig.");
        }

        /// <summary>
        /// The sender's folder of answers not fetched yet; characters not allowed in a folder name
        /// (and %) are written as %XX, so that each subject has its own folder.
        /// </summary>
        private static string Ordner(string absender)
        {
            var ablage = Environment.GetEnvironmentVariable("QUANEDEX_ERIC_FOLDER");
            if (string.IsNullOrEmpty(ablage))
                ablage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quanedex.Elster.Eric");
            var name = string.Concat(absender.Select(c => c < ' ' || "\\/:*?\"<>|%".IndexOf(c) >= 0 ? "%" + ((int)c).ToString("X2", CultureInfo.InvariantCulture) : c.ToString()));
            return Path.Combine(ablage, "senders", name);
        }

        /// <summary>The sender's answers in the order sent; they are gone once fetched.</summary>
        private static List<string> Abholen(string absender)
        {
            var ordner = Ordner(absender);
            var dateien = Directory.Exists(ordner) ? Directory.GetFiles(ordner).OrderBy(x => x, StringComparer.Ordinal).ToList() : new List<string>();
            var offen = dateien.Select(File.ReadAllText).ToList();
            dateien.ForEach(File.Delete);
            return offen;
        }

        public ErgebnisVersand Ausfuehren()
        {
            var ns = EricBearbeitung.Ns;
            var absender = _cryptoParameter.Absender;
            if (_bearbeitung.DatenartVersion == EricBearbeitung.Datenabholung)
            {
                if (_document.Root?.Name != ns + "Elster")
                    return new ErgebnisVersand(_bearbeitung.Pruefe(_document), null);

                var abholung = new XElement(ns + "Elster", new XElement(ns + "DatenTeil", Abholen(absender).Select(x => new XElement(ns + "Protokoll", x))));
                return new ErgebnisVersand(new EricBearbeiteVorgang(new List<object> { new ErfolgTyp() }), new XDocument(abholung).ToString());
            }

            var rueckgabe = _bearbeitung.Pruefe(_document);
            if (rueckgabe.Items.OfType<FehlerRegelpruefungTyp>().Any())
                return new ErgebnisVersand(rueckgabe, null);

            XElement Rc(string text) => new XElement(ns + "RC", new XElement(ns + "Rueckgabe", new XElement(ns + "Code", "0"), new XElement(ns + "Text", text)));

            var header = new XElement(_document.Root.Element(ns + "TransferHeader"));
            header.Element(ns + "TransferTicket")?.Remove();
            header.Element(ns + "Vorgang").AddAfterSelf(new XElement(ns + "TransferTicket", "st" + Guid.NewGuid().ToString("N").Substring(0, 12)));
            header.Add(Rc("Der Datenteil wurde erfolgreich empfangen."));

            var antwort = new XElement(ns + "Elster", header,
                new XElement(ns + "DatenTeil", _document.Root.Element(ns + "DatenTeil").Elements(ns + "Nutzdatenblock").Select(block =>
                {
                    var nutzdatenHeader = new XElement(block.Element(ns + "NutzdatenHeader"));
                    nutzdatenHeader.Add(Rc("Daten wurden erfolgreich angenommen."));
                    return new XElement(ns + "Nutzdatenblock", nutzdatenHeader);
                })));

            var serverAntwort = new XDocument(antwort).ToString();
            var ordner = Ordner(absender);
            Directory.CreateDirectory(ordner);
            File.WriteAllText(Path.Combine(ordner, DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".xml"), serverAntwort);

            return new ErgebnisVersand(rueckgabe, serverAntwort);
        }
    }

    public class ErgebnisVersand
    {
        internal ErgebnisVersand(EricBearbeiteVorgang rueckgabe, string serverAntwort)
        {
            Rueckgabe = rueckgabe;
            ServerAntwort = serverAntwort;
        }

        /// <summary>
        /// The check of the document before sending.
        /// </summary>
        public EricBearbeiteVorgang Rueckgabe { get; }

        /// <summary>
        /// The server's answer (ELSTER XML); null when nothing was sent.
        /// </summary>
        public string ServerAntwort { get; }

        public EricAnswerErrorMessages GetErrorMessages()
        {
            var result = new EricAnswerErrorMessages { NutzdatenHeaderFehler = new NutzdatenHeaderFehlerTyp() };
            if (ServerAntwort == null)
            {
                result.TransferHeaderStatus = new FehlerTyp { Code = Versand.PruefFehler, Meldung = "Die Daten wurden wegen Fehlern der Plausibilitätsprüfung nicht versendet." };
                result.NutzdatenHeaderFehler.Fehler.AddRange(Rueckgabe.Items.OfType<FehlerRegelpruefungTyp>()
                    .Select(x => new FehlerTyp { Code = Versand.PruefFehler, Meldung = x.Feldidentifikator + ": " + x.Text }));
                return result;
            }

            var ns = EricBearbeitung.Ns;
            FehlerTyp Fehler(XElement element) => new FehlerTyp
            {
                Code = (string)element?.Element(ns + "RC")?.Element(ns + "Rueckgabe")?.Element(ns + "Code"),
                Meldung = (string)element?.Element(ns + "RC")?.Element(ns + "Rueckgabe")?.Element(ns + "Text"),
            };

            var antwort = XDocument.Parse(ServerAntwort).Root;
            result.TransferHeaderStatus = Fehler(antwort.Element(ns + "TransferHeader"));
            result.NutzdatenHeaderFehler.Fehler.AddRange(antwort.Descendants(ns + "NutzdatenHeader").Select(Fehler));
            return result;
        }
    }
}
