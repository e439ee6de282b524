/*
 * Extension methods on an NHibernate session that store incoming report data and look up related
 * rows. WriteSvnrDatensatz saves an SVNR record unless a matching one exists. WriteDatenSendung
 * and WriteElsterDatenSendung each build an EveMeldeDaten, link it both ways with a new
 * EveDatenSendung, and save the data, the sending and its protocol entry in that order. The ELSTER
 * path first reads counts, names and flags from the XML and records validation failures on the
 * sending instead of throwing them. Nothing here commits; all writes join the caller's session and
 * transaction.
 */
using Quanedex.Entities;

using Eve.MeldeDaten;
using NHibernate;
using NHibernate.Linq;

using NLog;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Eve.DB
{
    internal static class DbOperation
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static void WriteSvnrDatensatz(this ISession session, EveSvnr svnr)
        {
            Log.Debug("Aufruf");
            // A Fitas record is a duplicate when one with the same Versicherungsnummer and
            // DatenSendung exists, an Unkorrekt record when one with the same number and Dateiname
            // exists. Each query also requires the stored origin to equal both the fixed value and
            // the new record's origin, so records of any other origin are always saved.
            EveSvnr duplSvnrDatensatzVsnr = null;
            EveSvnr duplSvnrDatensatzDV = null;
            try {
                duplSvnrDatensatzVsnr = session.Query<EveSvnr>()
                                                .Where(svnrEntry => svnrEntry.Versicherungsnummer == svnr.Versicherungsnummer)
                                                .Where(svnrEntry => svnrEntry.DatenHerkunft == DatenHerkunft.Fitas)
                                                .Where(svnrEntry => svnrEntry.DatenHerkunft == svnr.DatenHerkunft)
                                                .Where(svnrEntry => svnrEntry.DatenSendung == svnr.DatenSendung)
                                                .FirstOrDefault();
                if (duplSvnrDatensatzVsnr == null) {
                    duplSvnrDatensatzDV = session.Query<EveSvnr>()
                                                .Where(svnrEntry => svnrEntry.Versicherungsnummer == svnr.Versicherungsnummer)
                                                .Where(svnrEntry => svnrEntry.DatenHerkunft == DatenHerkunft.Unkorrekt)
                                                .Where(svnrEntry => svnrEntry.DatenHerkunft == svnr.DatenHerkunft)
                                                .Where(svnrEntry => svnrEntry.Dateiname == svnr.Dateiname)
                                                .FirstOrDefault();
                }
            } catch (System.Exception e) {
                Log.Error(e, "Die Prüfung auf doppelte SVNR-Datensätze ist fehlgeschlagen");
                throw;
            }
            // A found duplicate is skipped silently, with no log entry.
            if (duplSvnrDatensatzVsnr == null && duplSvnrDatensatzDV == null) {
                session.Save(svnr);
            }
        }

        public static Annahmestelle FindReceiverForCompanyId(this ISession session, string companyId)
        {
            var annahmestellen = session.GetAnnahmestellenByBetriebsNr(companyId).ToList();
            // No match returns null after a warning; several matches return the first one in query
            // order, also with a warning.
            switch(annahmestellen.Count)
            {
                case 0:
                    Log.Warn("Annahmestelle des Empfängers mit der Betriebsnummer " + companyId + " nicht gefunden");
                    return null;
                case 1:
                    return annahmestellen.FirstOrDefault();
                default:
                    Log.Warn("Annahmestelle des Empfängers konnte nicht eindeutig anhand Betriebsnummer bestimmt werden ("+companyId+")");
                    return annahmestellen.FirstOrDefault();
            }
        }

        public static EveDatenSendung WriteDatenSendung(this ISession session, MeldeDaten.UebertragungsVerfahren verfahren, EveVersandStatus status, MeldeDaten.EveFileInfo fileInfo, Mandant mandant, Guid operationId, int abschluss)
        {
            Log.Debug("Aufruf");

            // The receiver may be null; EmpfaengerName and Annahmestelle are then stored as null.
            Annahmestelle annahmestelle = session.FindReceiverForCompanyId(fileInfo.EmpfaengerBetriebsnummer);

            // Dateinummer is zero-padded to six digits, e.g. 42 becomes "000042".
            EveMeldeDaten meldeDaten =
                new EveMeldeDaten
                {
                    Mandant = mandant,
                    Daten = fileInfo.Data,
                    AbsenderBN = fileInfo.AbsenderBetriebsnummer,
                    DateiName = fileInfo.Dateiname.OriginalName,
                    DateiNummer = fileInfo.Dateinummer.ToString("D6"),
                    EmpfaengerBN = fileInfo.EmpfaengerBetriebsnummer,
                    EmpfaengerName = annahmestelle?.Name1,
                    ErstellDatum = fileInfo.Erstellungsdatum,
                    AbsenderName = fileInfo.AbsenderName,
                    TestMerker = fileInfo.IstTest,
                    VerfahrensKuerzel = fileInfo.Verfahren
                };

            EveDatenSendung datenSendung = new EveDatenSendung
            {
                Verfahren = verfahren.ToEveUebertragungsVerfahren(),
                VersandStatus = status,
                MeldeDaten = meldeDaten,
                OperationId = operationId,
                Abschluss = abschluss,
                Annahmestelle = annahmestelle
            };

            // The back reference is set before saving so both sides of the link are stored
            // together.
            meldeDaten.DatenSendung = datenSendung;

            session.Save(meldeDaten);
            datenSendung.ProtocolEntry = datenSendung.CreateProtocolEntry("SvImport", "Import", annahmestelle, mandant);
            session.Save(datenSendung);
            session.Save(datenSendung.ProtocolEntry);

            return datenSendung;
        }

        public static EveDatenSendung WriteElsterDatenSendung(
            this ISession session,
            byte[] daten,
            string filename,
            DateTime fileCreationDate,
            EveMeldeDatenVerfahrensKuerzel verfahrensKuerzel,
            Mandant mandant,
            Guid operationId)
        {
            Log.Debug("Aufruf");

            var xml = MeldeDaten.EveConvert.GetStringFromByteArray(daten);

            // Only the first 20 characters are searched for the XML declaration; input shorter
            // than 20 characters makes Substring throw an ArgumentOutOfRangeException instead of
            // the EveException.
            if (xml.Substring(0, 20).IndexOf("<?xml", StringComparison.Ordinal) == -1)
            {
                throw new EveException("Die Elster-Dokumente müssen im XML-Format vorliegen");
            }

            var doc = new System.Xml.XmlDocument();
            using var memoryStream = new System.IO.MemoryStream(daten);
            // An XML parse failure here propagates to the caller; only the later validation step
            // is caught.
            doc.Load(memoryStream);

            var nsMgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("e", "http://www.elster.de/elsterxml/schema/v11");

            // Anzahl is the number of Nutzdatenblock elements in the ELSTER v11 namespace.
            var anzahl = doc.SelectNodes("/e:Elster/e:DatenTeil/e:Nutzdatenblock", nsMgr).Count;

            var nameNode = doc.SelectSingleNode("/e:Elster/e:DatenTeil/e:Nutzdatenblock/e:Nutzdaten/e:Anmeldungssteuern/e:DatenLieferant/e:Name", nsMgr);
            var absenderName = nameNode?.InnerText;

            var nutzdatenHeader = doc.SelectNodes("/e:Elster/e:DatenTeil/e:Nutzdatenblock/e:NutzdatenHeader", nsMgr).Cast<System.Xml.XmlElement>().ToList();
            // Falls back to the first non-empty sender header, taking the part before the first
            // ';'. If no header has one, the name stays null.
            if (string.IsNullOrWhiteSpace(absenderName))
            {
                absenderName = nutzdatenHeader
                              .Select(x => x.SelectSingleNode("e:DatenLieferant", nsMgr))
                              .Where(x => x != null && !string.IsNullOrWhiteSpace(x.InnerText))
                              .Select(x => x.InnerText)
                              .FirstOrDefault()
                              ?.Split(';')
                              .Select(x => x.Trim())
                              .FirstOrDefault();
            }

            // A missing Testmerker counts as "000000000", so only a present value other than that,
            // after trimming, marks the sending as a test.
            var testmerkerNode = doc.SelectSingleNode("/e:Elster/e:TransferHeader/e:Testmerker", nsMgr);
            var testmerker = testmerkerNode?.InnerText;

            // First throws when the document has no NutzdatenHeader, ending the import before
            // anything is saved.
            var header = nutzdatenHeader.First();
            var produktNameNode = header.SelectSingleNode("e:Hersteller/e:ProduktName", nsMgr);
            var produktVersionNode = header.SelectSingleNode("e:Hersteller/e:ProduktVersion", nsMgr);

            var produktName = produktNameNode?.InnerText;
            var produktVersion = produktVersionNode?.InnerText;

            string dateiNummer = null;

            try
            {
                // Drops the first two characters of the name without extension, e.g.
                // "AB000123.xml" gives "000123"; a name shorter than two characters throws, which
                // is logged, and DateiNummer stays null.
                dateiNummer = System.IO.Path.GetFileNameWithoutExtension(filename).Substring(2);
            }
            catch
            {
                Log.Info("Fehler beim Bestimmen der Dateinummer");
            }

            var meldeDaten =
                new EveMeldeDaten
                {
                    Mandant = mandant,
                    Daten = daten,
                    Anzahl = anzahl,
                    DateiName = filename,
                    DateiNummer = dateiNummer,
                    ErstellDatum = fileCreationDate,
                    AbsenderName = (absenderName ?? string.Empty).TrimEnd(),
                    ProduktName = (produktName ?? string.Empty).TrimEnd(),
                    ProduktVersion = (produktVersion ?? string.Empty).TrimEnd(),
                    TestMerker = (testmerker ?? "000000000").Trim() != "000000000",
                    VerfahrensKuerzel = verfahrensKuerzel,
                };

            // ELSTER sendings start as Neu with no receiver and Abschluss 0; the validation below
            // may change the status.
            var datenSendung = new EveDatenSendung
            {
                Verfahren = EveUebertragungsVerfahren.EveUvProtokollElster,
                VersandStatus = EveVersandStatus.Neu,
                MeldeDaten = meldeDaten,
                OperationId = operationId,
                Abschluss = 0,
                Annahmestelle = null,
                DatenFehler = new SortedSet<EveDatenFehler>(),
            };

            meldeDaten.DatenSendung = datenSendung;

            // Any failure here, including an unsupported Verfahrenskürzel, marks the sending
            // DatenError and keeps the exception message as an EveDatenFehler, so the sending is
            // still saved.
            try
            {
                Elster.ElsterDocumentValidation validation = verfahrensKuerzel switch
                {
                    EveMeldeDatenVerfahrensKuerzel.LStA or EveMeldeDatenVerfahrensKuerzel.ElsterSv or EveMeldeDatenVerfahrensKuerzel.ElsterSvPr => new Elster.ElsterAnmeldungValidation(),
                    EveMeldeDatenVerfahrensKuerzel.ElsterLohn => new Elster.ElsterLohnValidation(),
                    _ => throw new NotSupportedException("Es werden nur die Verfahren LStA, ElsterSv, ElsterSvPr und ElsterLohn unterstützt")
                };

                // The bytes are parsed a second time into an XDocument, as the validators take
                // LINQ to XML documents.
                var document = System.Xml.Linq.XDocument.Load(new System.IO.MemoryStream(daten));

                validation.Validate(document);
            }
            catch (System.Exception ex)
            {
                datenSendung.VersandStatus = EveVersandStatus.DatenError;
                var datenFehler = new EveDatenFehler
                {
                    DatenSatz = string.Empty,
                    DatenSendung = datenSendung,
                    FehlerText = ex.Message
                };

                datenSendung.DatenFehler.Add(datenFehler);
            }

            session.Save(meldeDaten);
            datenSendung.ProtocolEntry = datenSendung.CreateProtocolEntry("ElsterPerfidiaImport", "Import", null, mandant);

            session.Save(datenSendung);
            session.Save(datenSendung.ProtocolEntry);

            return datenSendung;
        }

        public static IQueryable<Annahmestelle> GetAnnahmestellenByBetriebsNr(this ISession session, string betriebsNr)
        {
            // Returns a deferred query; it runs when enumerated, e.g. by ToList in
            // FindReceiverForCompanyId.
            return session.Query<Annahmestelle>()
                          .Where(x => x.Betriebsnummer == betriebsNr);
        }

        public static EveDatenSendung GetDatenSendungById(this ISession session, int id)
        {
            // Null when no row has the id; SingleOrDefault throws if more than one does.
            return session.Query<EveDatenSendung>()
                          .Where(datenSendungEntry => datenSendungEntry.EveDatenSendungId == id)
                          .SingleOrDefault();
        }
    }
}
