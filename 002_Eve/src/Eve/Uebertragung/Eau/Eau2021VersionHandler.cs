using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Deuev.Xml;
using NHibernate;
using Quanedex.Entities;

namespace Eve.Uebertragung.Eau
{
    /// <summary>
    /// eAU replies of the annual version 2021: the blocks under the root, each naming the sequence
    /// number of the file it answers (Dateifolgenummer_Original): Weiterleitungsbestaetigung,
    /// Dateifehler (Fehlernummer, Fehlertext), Datensatzabweisung (Abweisungstext) and Parserfehler
    /// (Fehlertext). Other blocks are not evaluated.
    /// </summary>
    public class Eau2021VersionHandler : EauVersionHandler
    {
        public Eau2021VersionHandler(ISession session, Mandant mandant, PayloadInfo info) : base(session, mandant, info)
        {
        }

        public override void Process(byte[] fileData, List<EveDatenSendung> versandmeldungen, List<string> errors)
        {
            var root = XDocument.Load(new MemoryStream(fileData)).Root;
            foreach (var block in root.Elements())
            {
                string Value(string name) => block.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim();
                var original = Value("Dateifolgenummer_Original");
                switch (block.Name.LocalName)
                {
                    case "Weiterleitungsbestaetigung":
                        ProcessWeiterleitungsbestaetigung(original, versandmeldungen, errors);
                        break;
                    case "Dateifehler":
                        ProcessDateifehler(original, Value("Fehlernummer"), Value("Fehlertext"), versandmeldungen, errors);
                        break;
                    case "Datensatzabweisung":
                        ProcessDatensatzabweisung(original, Value("Abweisungstext"), versandmeldungen, errors);
                        break;
                    case "Parserfehler":
                        ProcessParserfehler(original, Value("Fehlertext"), versandmeldungen, errors);
                        break;
                }
            }
        }
    }

    /// <summary>eAU replies of the annual version 2025: the blocks are those of 2021.</summary>
    public class Eau2025VersionHandler : Eau2021VersionHandler
    {
        public Eau2025VersionHandler(ISession session, Mandant mandant, PayloadInfo info) : base(session, mandant, info)
        {
        }
    }
}
