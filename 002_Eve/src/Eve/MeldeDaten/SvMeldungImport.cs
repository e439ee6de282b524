/*
 * Reads one incoming reply file for a Mandant and stores what it carries. The constructor turns
 * the bytes into a MessageInfo: it reads them directly when the text starts with "VOSZ" and
 * decrypts them first otherwise. It also gathers every DBFE entry flagged as an error.
 * ExecuteImport first writes protocol entries, one per distinct number collected from the
 * VSNR-type fields, and returns false when any error entries exist. Otherwise it runs the DSRA,
 * DSKK, number and DBBM imports, each only when its record kinds are present, and stops at the
 * first one that fails. When none of them applies, the message goes to a MessageResponseHandler
 * instead. The static imports store FirmaRueckmeldung rows per company and skip a row already
 * stored for the same type, company, file name and Text1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BeanIO;
using Quanedex.Common.OSTC;
using Deuev.Pocos;
using Eve.Crypt;
using Eve.DB;
using Eve.MeldeDaten.Abtractions;
using Eve.Uebertragung;
using Eve.Uebertragung.Extra13;
using Eve.Uebertragung.Extra14;
using Quanedex.Entities;
using EveConvert = Eve.MeldeDaten.EveConvert;
using NHibernate;
using NHibernate.Linq;

namespace Eve.MeldeDaten
{
    /// <summary>
    /// Holds exactly one parsed message. Decryption and error collection happen during
    /// construction, so a file that can't be read fails with an EveException before ExecuteImport
    /// is ever reached.
    /// </summary>
    internal class SvMeldungImport
    {
        /// <summary>
        /// Used in the decryption error text, in every protocol entry, and passed on to SvnrImport.
        /// </summary>
        private readonly string _dateiname;
        private readonly EveMeldeDatenVerfahrensKuerzel _verfahrensKuerzel;
        /// <summary>
        /// The parsed message, set once by the constructor. Every other instance member reads it,
        /// and Source exposes the same object.
        /// </summary>
        private readonly MessageInfo _mdd;

        /// <summary>
        /// Filled once by CollectDbfeRecords. A non-zero count makes ExecuteImport log the errors
        /// and skip every import.
        /// </summary>
        private readonly List<DBFE> _datensaetzeDbfe = new List<DBFE>();

        /// <summary>
        /// Materialised with ToList in the constructor, so the caller's sequence is enumerated once
        /// and then reused by DecryptDataFile and ImportSvNr.
        /// </summary>
        private readonly IEnumerable<X509Certificate2> _decryptionCertificates;
        private readonly Mandant _mandant;

        /// <summary>
        /// Field assignment must come first: DecryptDataFile reads _dateiname, _verfahrensKuerzel
        /// and _decryptionCertificates, and CollectDbfeRecords reads _mdd. A null certificate
        /// sequence throws from ToList before anything is decrypted.
        /// </summary>
        public SvMeldungImport
            (Mandant mandant, byte[] data, string dateiname, EveMeldeDatenVerfahrensKuerzel verfahrensKuerzel, IEnumerable<X509Certificate2> decryptionCertificates)
        {
            _mandant = mandant;
            _decryptionCertificates = decryptionCertificates.ToList();
            _dateiname = dateiname;
            _verfahrensKuerzel = verfahrensKuerzel;

            // Must run before CollectDbfeRecords, which walks the records of the message this call
            // returns.
            _mdd = DecryptDataFile(data);
            CollectDbfeRecords();
        }

        public MessageInfo Source
        {
            get { return _mdd; }
        }

        /// <summary>
        /// The bytes are converted to text only to test the leading marker. Marked data is parsed
        /// as it is; anything else goes through CryptSv.DecryptMessage with the stored certificates
        /// before Message.Read. Every exception on either path, parse errors included, is rethrown
        /// as an EveException that names the file.
        /// </summary>
        private MessageInfo DecryptDataFile(byte[] data)
        {
            try
            {
                var plainData = EveConvert.GetStringFromByteArray(data);
                // The length check needs more than four characters. A file consisting of exactly
                // "VOSZ" therefore takes the decryption path.
                if (plainData.Length > 4 && plainData.StartsWith("VOSZ"))
                {
                    return (MessageInfo.Create(Message.Read(data), _dateiname, _verfahrensKuerzel));
                }

                // The decrypted bytes, not the original ones, are what Message.Read parses here.
                return (MessageInfo.Create(Message.Read(CryptSv.DecryptMessage(data, _decryptionCertificates)), _dateiname, _verfahrensKuerzel));


            }
            catch (System.Exception e)
            {
                throw new EveException("Fehler beim Entschlüsseln der Datei " + _dateiname, e);
            }
        }

        /// <summary>
        /// Returns the internal list itself rather than a copy. Callers see the same entries that
        /// block ExecuteImport.
        /// </summary>
        public IEnumerable<DBFE> ErrorRecords
        {
            get { return _datensaetzeDbfe; }
        }

        private void CollectDbfeRecords()
        {
            // Flattens the DBFE entries of all records and keeps those whose IsError() is true. A
            // message with no such entries leaves the list empty, which lets the imports run.
            _datensaetzeDbfe.AddRange(_mdd.Message.Datensaetze.SelectMany(record => record.DBFE.Where(x => x.IsError())));
        }

        /// <summary>
        /// Lazy iterator that walks the record lists in a fixed order: DSMEV02 to DSMEV10, then
        /// DSVVV01, DEUEV_DSVVV01 and DEUEV_DSVVV02. Null, empty and whitespace-only values are
        /// skipped, and duplicates are yielded each time they occur. Every enumeration walks the
        /// message again from the start.
        /// </summary>
        private IEnumerable<string> SearchForSocialSecurityNumbers()
        {
            foreach (var rec in _mdd.Message.DSMEV02)
            {
                // The main number of each record comes first. The fields below are optional extra
                // numbers in the same record.
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;

                // The && short-circuit reads DBVR only when MMVR is set, so records without that
                // block never touch it.
                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;
            }

            foreach (var rec in _mdd.Message.DSMEV03)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;

                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;
            }

            foreach (var rec in _mdd.Message.DSMEV04)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;

                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;

                // Only DSMEV04 to DSMEV08 also contribute AVSNR, and only when MMBM marks the DBBM
                // block as present.
                if (rec.MMBM && !string.IsNullOrWhiteSpace(rec.DBBM.AVSNR))
                    yield return rec.DBBM.AVSNR;
            }

            foreach (var rec in _mdd.Message.DSMEV05)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;
                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;

                if (rec.MMBM && !string.IsNullOrWhiteSpace(rec.DBBM.AVSNR))
                    yield return rec.DBBM.AVSNR;
            }

            foreach (var rec in _mdd.Message.DSMEV06)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;
                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;

                if (rec.MMBM && !string.IsNullOrWhiteSpace(rec.DBBM.AVSNR))
                    yield return rec.DBBM.AVSNR;
            }

            foreach (var rec in _mdd.Message.DSMEV07)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;
                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;

                if (rec.MMBM && !string.IsNullOrWhiteSpace(rec.DBBM.AVSNR))
                    yield return rec.DBBM.AVSNR;
            }

            foreach (var rec in _mdd.Message.DSMEV08)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;
                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;

                if (rec.MMBM && !string.IsNullOrWhiteSpace(rec.DBBM.AVSNR))
                    yield return rec.DBBM.AVSNR;
            }

            // DSMEV09 and DSMEV10 have no DBBM check, only VSNR and VSNRZH.
            foreach (var rec in _mdd.Message.DSMEV09)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;
                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;
            }

            foreach (var rec in _mdd.Message.DSMEV10)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR)) yield return rec.VSNR;
                if (rec.MMVR && !string.IsNullOrWhiteSpace(rec.DBVR.VSNRZH))
                    yield return rec.DBVR.VSNRZH;
            }

            // DSVVV01 takes its number from VSNRVFNR. The two DEUEV lists below read VSNR.
            foreach (var rec in _mdd.Message.DSVVV01)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNRVFNR))
                    yield return rec.VSNRVFNR;
            }
            foreach (var rec in _mdd.Message.DEUEV_DSVVV01)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR))
                    yield return rec.VSNR;
            }
            foreach (var rec in _mdd.Message.DEUEV_DSVVV02)
            {
                if (!string.IsNullOrWhiteSpace(rec.VSNR))
                    yield return rec.VSNR;
            }

        }

        /// <summary>
        /// Distinct uses exact, case-sensitive string equality, so a VSNR present in both a DSMEV02
        /// and a DSMEV04 record appears once. Each access re-runs the whole search; ExecuteImport
        /// touches this property several times.
        /// </summary>
        private IEnumerable<string> SocialSecurityNumbers
        {
            get
            {
                return SearchForSocialSecurityNumbers().Distinct();
            }
        }



        /// <summary>
        /// Starts from the message's own protocol entry under the fixed tag "SvNumberImport" and
        /// fills the number, file name, shared timestamp and Mandant. Response is left for the
        /// caller to set before saving.
        /// </summary>
        private EveMessageProtocol CreateProtocolEntryTemplate(DateTime now, string socialSecurityNumber)
        {
            var protocolEntry = _mdd.CreateProtocolEntry("SvNumberImport");
            protocolEntry.EmployeeSocialSecurityNumber = socialSecurityNumber;
            protocolEntry.FileName = _dateiname;
            protocolEntry.Timestamp = now;
            protocolEntry.Mandant = _mandant;
            return protocolEntry;
        }

        /// <summary>
        /// Builds one entry per distinct number. A file with three distinct numbers yields three
        /// entries.
        /// </summary>
        private IEnumerable<EveMessageProtocol> CreateProtocolEntryTemplates(DateTime now)
        {
            var protocols = SocialSecurityNumbers.Select(socialSecurityNumber => CreateProtocolEntryTemplate(now, socialSecurityNumber)).ToList();
            // A message with no numbers still gets one entry with an empty number, so at least one
            // protocol entry is always returned.
            if (protocols.Count == 0)
            {
                protocols.Add(CreateProtocolEntryTemplate(now, string.Empty));
            }
            return protocols;
        }

        /// <summary>
        /// Returns true only when some import stored data or the response handler produced results.
        /// Returns false when error entries exist or any sub-import reports failure. Protocol
        /// entries are saved on the passed session in either case.
        /// </summary>
        public bool ExecuteImport(ISession session)
        {
            // One timestamp is taken for the whole run, so all protocol entries written below
            // carry the same time.
            var now = DateTime.Now;

			// Error branch: for each error entry a fresh set of entries is created and saved with
			// that entry's FE as Response. Two error entries and three numbers give six saved
			// entries. No import runs on this path.
			if (this._datensaetzeDbfe.Count > 0) 
            {
				foreach (var record in this._datensaetzeDbfe) 
                {
					foreach (var protocolEntryTemplate in this.CreateProtocolEntryTemplates(now)) 
                    {
						protocolEntryTemplate.Response = record.FE;
						session.Save(protocolEntryTemplate);
					}
				}

				return false;

			}

			// The "OK" entries are saved before any import runs. They stay in the session even if
			// a later import returns false.
			foreach (var protocolEntryTemplate in this.CreateProtocolEntryTemplates(now)) {
				protocolEntryTemplate.Response = "OK";
				session.Save(protocolEntryTemplate);
			}

			var hasUpdatedData = false;

	        // ImportDsra opens its own session and transaction on the Lohn factory and commits
	        // independently of the passed session.
	        if (this.Source.Message.DSRAV01.Count != 0 ||
		        this.Source.Message.DSRAV02.Count != 0) 
            {
		        if (!ImportDsra(this._mandant, new[] {Source})) 
                {
			        return false;
		        }

		        hasUpdatedData = true;
	        }

			// Any of the four DSKK lists being non-empty triggers the DSKK import.
			if (this.Source.Message.DSKKV01.Count != 0 ||
		        this.Source.Message.DSKKV02.Count != 0 ||
		        this.Source.Message.DSKKV03.Count != 0 ||
		        this.Source.Message.DSKKV04.Count != 0) 
            {
                if (!this.ImportDskk(session)) 
                {
			        return false;
		        }

                hasUpdatedData = true;
            }

			// Count() walks the whole message again just to test for at least one number.
			if (SocialSecurityNumbers.Count() != 0) 
            {
				if (!this.ImportSvNr(session)) 
                {
					return false;
				}

				hasUpdatedData = true;
			}

	        // The handler passed to ImportDbbm always returns true, so only the notification
	        // lookups decide what gets stored.
	        if (this.Source.Message.DBBM.Count != 0) 
            {
		        if (!ImportDbbm(session, this._mandant, new[] {Source}, (s, mdd) => true)) 
                {
			        return false;
		        }

		        hasUpdatedData = true;
	        }

			// ist schon ok, dass hier mit !hasUpdatedData 
	        // geprüft wird, dass mdd zu erzeugen ....
	        if (!hasUpdatedData) 
            {
		        // Fallback when none of the imports above applied. The sender's OSTC certificates
		        // are loaded by its Betriebsnummer and handed to MessageResponseHandler, and the
		        // result is true only if processing produced at least one QueryProcessingResults
		        // entry.
		        var absender = _mandant.Absender;
				var certificates = new OstcCertStore(session, absender).GetCertificates(SenderId.FromId(absender.Betriebsnummer));
				var handler = new MessageResponseHandler(session, certificates);

				hasUpdatedData = handler.Process(_mandant, new[] {_mdd}).QueryProcessingResults.Any();
	        }

	        return hasUpdatedData;
        }

        /// <summary>
        /// Uses its own Lohn session and transaction. All Firma rows of the Mandant are loaded
        /// once, keyed by Id. Each DSRAV01 and DSRAV02 record is matched to persons and yields one
        /// DSRA row per distinct company. A record that matches no person sets ok to false, and no
        /// rows of any file are committed.
        /// </summary>
        internal static bool ImportDsra(Mandant mandant, IEnumerable<MessageInfo> mddFiles)
        {
            var now = DateTime.Now;
            var factory = EveMain.GetLohnSessionFactory();
            bool ok = true;
            using (var session = factory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                var allCompanies = session.Query<Firma>().Where(x => x.Mandant.Id == mandant.Id).ToDictionary(x => x.Id);

                foreach (var mddFile in mddFiles)
                {
                    // First() requires at least one header record in each file.
                    var vorlaufsaetze = mddFile.Vorlaufsaetze.First();
                    // The differing case matters: BnSender holds the receiver's number and serves
                    // only as a fallback search key, while bnSender holds the sender's number and
                    // goes into Text1 and the duplicate check.
                    var BnSender = vorlaufsaetze.BetriebsnummerEmpfaenger;
                    var bnSender = vorlaufsaetze.BetriebsnummerAbsender;

                    foreach (var dsra in mddFile.Message.DSRAV01)
                    {
                        var bnrBeiAG = dsra.BBNRAG;
                        // Persons are searched by the BBNRAG of the record first, and by the
                        // receiver's number only when that finds nobody.
                        var persons = EveMain.FindPersons(session, mandant, bnrBeiAG, dsra);
                        if (persons.Count == 0)
                        {
                            persons = EveMain.FindPersons(session, mandant, BnSender, dsra);
                        }
                        if (persons.Count == 0)
                        {
                            // The break leaves only the DSRAV01 loop; the DSRAV02 records and
                            // later files are still visited. Because ok is false, nothing is
                            // committed at the end.
                            ok = false;
                            break;
                        }
                        // Persons of the same company collapse to one company id, so each company
                        // gets at most one DSRA01 row per record.
                        foreach (var companyId in persons.Select(x => x.Firma.Id).Distinct().ToList())
                        {

                            var bn = allCompanies[companyId];
                            var rueckmeldung = new FirmaRueckmeldung
                            {
                                Type = FirmaRueckmeldungTyp.DSRA01,
                                Status = (int)FirmaRueckmeldungStatus.Uebernommen,
                                Change = now,
                                Create = now,
                                Firma = bn,
                                FileName = mddFile.Dateiname.OriginalName,
                                Data = mddFile.Message.SourceData,
                                Text1 = bnSender,
                            };
                            // Type, company and file name are filtered in the database, and Text1
                            // is compared in memory after ToList. Importing the same file again
                            // from the same sender therefore stores nothing new for that company.
                            if (!session.Query<FirmaRueckmeldung>().Where(x => x.Type == rueckmeldung.Type && x.Firma.Id == companyId && x.FileName == mddFile.Dateiname.OriginalName).ToList().Any(x => x.Text1 == bnSender))
                            {
                                session.Save(rueckmeldung);
                            }

                        }


                    };
                    foreach (var dsra in mddFile.Message.DSRAV02)
                    {

                        var companyIds = new List<int>();
                        var bnrBeiAG = dsra.BBNRAG;
                        // A directly loaded person wins. The BBNRAG and receiver-number search
                        // runs only when LoadPerson returns null.
                        var approval = EveMain.LoadPerson(session, dsra);

                        if (approval == null)
                        {
                            var persons = EveMain.FindPersons(session, mandant, bnrBeiAG, dsra);
                            if (persons.Count == 0)
                            {
                                persons = EveMain.FindPersons(session, mandant, BnSender, dsra);
                            }

                            if (persons.Count != 0)
                            {
                                companyIds.AddRange(persons
                                    .Select(x => x.Firma.Id)
                                    .Distinct()
                                    .ToList());
                            }
                            else
                            {
                                ok = false;
                                break;
                            }
                        }
                        else
                        {
                            // A directly loaded person contributes exactly its own company.
                            companyIds.Add(approval.Firma.Id);
                        }

                        foreach (var companyId in companyIds)
                        {
                            var bn = allCompanies[companyId];
                            var rueckmeldung = new FirmaRueckmeldung
                            {
                                Type = FirmaRueckmeldungTyp.DSRA02,
                                Status = (int)FirmaRueckmeldungStatus.Uebernommen,
                                Change = now,
                                Create = now,
                                Firma = bn,
                                FileName = mddFile.Dateiname.OriginalName,
                                Data = mddFile.Message.SourceData,
                                Text1 = bnSender,
                            };
                            if (!session.Query<FirmaRueckmeldung>().Where(x => x.Type == rueckmeldung.Type && x.Firma.Id == companyId && x.FileName == mddFile.Dateiname.OriginalName).ToList().Any(x => x.Text1 == bnSender))
                            {
                                session.Save(rueckmeldung);
                            }

                        }

                    };

                }
                // Committing only when every record matched makes the DSRA import all-or-nothing
                // across all given files.
                if (ok)
                {
                    transaction.Commit();
                }
            }
            return ok;
        }

        /// <summary>
        /// The passed session is used only by handleMddFile; all reads and writes go through a
        /// separate Lohn session. DSKK records are assigned to companies by ProcessDskk01 to
        /// ProcessDskk04 and grouped by company. Each group is written back as its own message text
        /// and stored as one DSKK row per company.
        /// </summary>
        internal static bool ImportDskk(ISession session, Mandant mandant, IEnumerable<MessageInfo> mddFiles, Func<ISession, MessageInfo, bool> handleMddFile)
        {
            var now = DateTime.Now;
            var factory = EveMain.GetLohnSessionFactory();
            bool ok = true;
            using (var lohnSession = factory.OpenSession())
            {
                var fzz = lohnSession
                    .Query<Firma>().Where(x => x.Betriebsnummer != null && x.Betriebsnummer != string.Empty).Where(x => x.Mandant == mandant)
                    .Select(x => new { x.Betriebsnummer, x.Id });
                var bbn = lohnSession
                    .Query<Betriebsstaette>().Where(x => x.Betriebsnummer != null && x.Betriebsnummer != string.Empty).Where((x => x.Firma.Mandant == mandant))
                    .Select(x => new { x.Betriebsnummer, Id = x.Firma.Id });
                // Distinct compares the anonymous pairs by value, so a Betriebsstaette with its
                // company's own number collapses into one entry. Keys match case-insensitively. If
                // Firma 7 has "12345678" and one of its sites has "87654321", both keys map to
                // [7].
                var allCompanies = fzz.ToList().Concat(bbn.ToList()).Distinct().ToLookup(x => x.Betriebsnummer, x => x.Id, StringComparer.OrdinalIgnoreCase);


                using (var transaction = lohnSession.BeginTransaction())
                {
                    foreach (var mddFile in mddFiles)
                    {
                        // A false result stops the remaining files, and the transaction is then
                        // never committed.
                        if (!handleMddFile(session, mddFile))
                        {
                            ok = false;
                            break;
                        }

                        var vorlaufsaetze = mddFile.Vorlaufsaetze.First();
                        var BnSender = vorlaufsaetze.BetriebsnummerEmpfaenger;
                        var bnSender = vorlaufsaetze.BetriebsnummerAbsender;
                        // The cast to int? makes an unknown receiver number give null rather than
                        // 0. Missing keys in an ILookup return an empty sequence.
                        var defaultCompanyId = allCompanies[BnSender].ToList().Select(x => (int?)x).FirstOrDefault();
                        var companyIdentifications = new List<Tuple<int?, IDatensatz>>();
                        companyIdentifications.AddRange(ProcessDskk01(lohnSession, mddFile.Message.DSKKV01, allCompanies, defaultCompanyId));
                        companyIdentifications.AddRange(ProcessDskk02(lohnSession, mddFile.Message.DSKKV02, allCompanies, defaultCompanyId));
                        companyIdentifications.AddRange(ProcessDskk03(lohnSession, mddFile.Message.DSKKV03, allCompanies, defaultCompanyId));
                        companyIdentifications.AddRange(ProcessDskk04(lohnSession, mddFile.Message.DSKKV04, allCompanies, defaultCompanyId));

                        // Records whose company couldn't be resolved share the null key and form
                        // one group. That group falls back to defaultCompanyId below.
                        foreach (var group in companyIdentifications.ToLookup(x => x.Item1, x => x.Item2))
                        {
                            List<IDatensatz> datensaetze = new List<IDatensatz>();
                            // Builds the group's message: the records before the first DSKK, then
                            // this group's DSKK records, then the records after the last DSKK. For
                            // [A, B, DSKK1, DSKK2, C] and a group holding DSKK2, the result is A,
                            // B, DSKK2, C.
                            datensaetze.AddRange(mddFile.Message.Datensaetze.TakeWhile(x => x.KE != "DSKK"));
                            datensaetze.AddRange(group);
                            datensaetze.AddRange(mddFile.Message.Datensaetze.Reverse().TakeWhile(x => x.KE != "DSKK").Reverse());

                            var builder = new StringWriter();
                            // The using block disposes the writer before builder.ToString() reads
                            // the text.
                            using (IBeanWriter writer = EveMain.StreamFactory.CreateWriter("super-message", builder))
                            {
                                foreach (var dataset in datensaetze)
                                {
                                    writer.Write(dataset);
                                }
                            }
                            var data = builder.ToString();
                            var companyId = group.Key ?? defaultCompanyId;
                            // Reached when the null-key group meets a receiver number with no
                            // company. The exception leaves the transaction uncommitted.
                            if (companyId == null)
                            {
                                throw new InvalidOperationException("Zuordnung des DSKK-Rückmeldungsdatensatzes fehlgeschlagen");
                            }

                            var company = lohnSession.Query<Firma>().SingleOrDefault(x => x.Id == companyId.Value);

                            var rueckmeldung = new FirmaRueckmeldung
                            {
                                Type = FirmaRueckmeldungTyp.DSKK,
                                Status = (int)FirmaRueckmeldungStatus.Uebernommen,
                                Change = now,
                                Create = now,
                                Firma = company,
                                FileName = mddFile.Dateiname.OriginalName,
                                Data = data,
                                Text1 = bnSender,
                            };
                            // Same duplicate rule as the DSRA rows: same type, company and file
                            // name, with Text1 compared after ToList.
                            if (lohnSession.Query<FirmaRueckmeldung>().Where(x => x.Type == FirmaRueckmeldungTyp.DSKK && x.Firma.Id == companyId && x.FileName == mddFile.Dateiname.OriginalName).ToList().Count(x => x.Text1 == bnSender) == 0)
                            {
                                lohnSession.Save(rueckmeldung);
                            }
                        }
                    }
                    if (ok)
                    {
                        transaction.Commit();
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Works on the passed session inside its own transaction. Each DSID of a DSMEV04 to
        /// DSMEV08 record with a DBBM block is looked up as a FirmaMeldungGKV. Every hit stores the
        /// whole message as a DBBM row for that notification's company. The commit at the end runs
        /// whether ok is true or false, so rows of files handled before a break are kept.
        /// </summary>
        internal static bool ImportDbbm(ISession session, Mandant mandant, IEnumerable<MessageInfo> mddFiles, Func<ISession, MessageInfo, bool> handleMddFile)
        {
            var now = DateTime.Now;
            var ok = true;
            using (var transaction = session.BeginTransaction())
            {

                foreach (var mddFile in mddFiles)
                {
                    if (!handleMddFile(session, mddFile))
                    {
                        ok = false;
                        break;
                    }

                    // The null-conditional operator yields a null Text1 when the first header
                    // element is null.
                    var senderBnr = mddFile.Vorlaufsaetze.First()?.BetriebsnummerAbsender;

                    // Presence is tested here by a non-null DBBM, whereas the number search tests
                    // the MMBM flag.
                    var ids = mddFile.Message.DSMEV04.Where(x => x.DBBM != null).Select(x => x.DSID)
                        .Concat(mddFile.Message.DSMEV05.Where(x => x.DBBM != null).Select(x => x.DSID))
                        .Concat(mddFile.Message.DSMEV06.Where(x => x.DBBM != null).Select(x => x.DSID))
                        .Concat(mddFile.Message.DSMEV07.Where(x => x.DBBM != null).Select(x => x.DSID))
                        .Concat(mddFile.Message.DSMEV08.Where(x => x.DBBM != null).Select(x => x.DSID));
                    foreach (var id in ids)
                    {
                        // A record whose id names no notification of this database belongs to
                        // no company here and is skipped.
                        var request = session.Get<FirmaMeldungGKV>(id);
                        if (request == null)
                        {
                            continue;
                        }
                        var builder = new StringWriter();



                        // Unlike the DSKK import, every record of the file is written, so all ids
                        // of one file share the same stored text.
                        using (IBeanWriter writer = EveMain.StreamFactory.CreateWriter("super-message", builder))
                        {
                            foreach (var dataset in mddFile.Message.Datensaetze)
                            {
                                writer.Write(dataset);
                            }
                        }
                        var data = builder.ToString();

                        var rueckmeldung = new FirmaRueckmeldung
                        {
                            Type = FirmaRueckmeldungTyp.DBBM,
                            Status = (int)FirmaRueckmeldungStatus.Uebernommen,
                            Change = now,
                            Create = now,
                            Firma = request.Firma,
                            FileName = mddFile.Dateiname.OriginalName,
                            Data = data,
                            Text1 = senderBnr

                        };

                        // Here the whole duplicate filter, Text1 included, is part of the query,
                        // and the company is compared as an entity.
                        if (session.Query<FirmaRueckmeldung>().Where(x => x.Type == rueckmeldung.Type && x.Firma == rueckmeldung.Firma && x.FileName == rueckmeldung.FileName).Count(x => x.Text1 == rueckmeldung.Text1) == 0)
                        {
                            session.Save(rueckmeldung);
                        }

                    }
                }

                transaction.Commit();
            }

            return ok;

        }


        /// <summary>
        /// Runs the DSKK import for this message alone, with a handler that always accepts it.
        /// </summary>
        private bool ImportDskk(ISession session)
        {
            return ImportDskk(session, _mandant, new[] {Source}, (s, mdd) => true);
        }

        /// <summary>
        /// Reads the numbers from the same message through SvnrImport, with EigeneArbeitnehmer as
        /// origin. If the two counts it reports differ, it returns false before writing anything.
        /// Otherwise each record is written through DbOperation.WriteSvnrDatensatz on the passed
        /// session.
        /// </summary>
        private bool ImportSvNr(ISession session)
        {
            var imp = new SvnrImport(_mandant, _mdd, DatenHerkunft.EigeneArbeitnehmer, _dateiname, _verfahrensKuerzel, _decryptionCertificates);
            if (imp.AnzahlDatensaetze != imp.AnzahlEingelesen)
            {
                return false;
            }
            foreach (EveSvnr svnr in imp.Svnr)
            {
                DbOperation.WriteSvnrDatensatz(session, svnr);
            }
            return true;

        }

        /// <summary>
        /// Lazy iterator; its queries run when ImportDskk calls AddRange, while the Lohn session is
        /// still open. No company for the BBNRAG gives null, which is resolved later through the
        /// default. One company is used directly. Several companies are narrowed by a Person whose
        /// Personalnummer equals AZAG, with FMNA and VONA added as filters when MMNA is set and
        /// they aren't blank. If BBNRAG maps to [3, 5] and AZAG "100" exists only in Firma 5, the
        /// result is 5; with no match it is defaultCompanyId.
        /// </summary>
        private static IEnumerable<Tuple<int?, IDatensatz>> ProcessDskk01(ISession session, IEnumerable<DSKK01> records, ILookup<string, int> companyIds, int? defaultCompanyId)
        {
            foreach (var dskk in records)
            {
                {
                    var bnr = dskk.BBNRAG;
                    var foundCompanies = companyIds[bnr].ToList();
                    int? companyId;
                    switch (foundCompanies.Count)
                    {
                        case 0:
                            companyId = null;
                            break;

                        case 1:
                            companyId = foundCompanies.Single();
                            break;

                        default:
                            var query = session
                                .Query<Person>().Where(x =>
                                    foundCompanies.Contains(x.Firma.Id) && x.Personalnummer == dskk.AZAG);

                            if (dskk.MMNA)
                            {
                                if (!string.IsNullOrWhiteSpace(dskk.DBNA.FMNA))
                                {
                                    query = query.Where(x => x.Nachname == dskk.DBNA.FMNA);
                                }
                                if (!string.IsNullOrWhiteSpace(dskk.DBNA.VONA))
                                {
                                    query = query.Where(x => x.Vorname == dskk.DBNA.VONA);
                                }
                            }
                            // Casting to int? after ToList makes an empty result null instead of
                            // 0, so the ?? fallback to the default company can apply.
                            var select = query
                                .Select(x => x.Firma.Id)
                                .ToList()
                                .Select(x => (int?)x).FirstOrDefault();
                            companyId = select ?? defaultCompanyId;

                            break;
                    }

                    yield return new Tuple<int?, IDatensatz>(companyId, dskk);
                }
            }
        }

        /// <summary>
        /// Same rules as ProcessDskk01, applied to DSKK02 records.
        /// </summary>
        private static IEnumerable<Tuple<int?, IDatensatz>> ProcessDskk02(ISession session, IEnumerable<DSKK02> records, ILookup<string, int> companyIds, int? defaultCompanyId)
        {
            foreach (var dskk in records)
            {
                {
                    var bnr = dskk.BBNRAG;
                    var foundCompanies = companyIds[bnr].ToList();
                    int? companyId;
                    switch (foundCompanies.Count)
                    {
                        case 0:
                            companyId = null;
                            break;

                        case 1:
                            companyId = foundCompanies.Single();
                            break;

                        default:
                            var query = session
                                .Query<Person>().Where(x =>
                                    foundCompanies.Contains(x.Firma.Id) && x.Personalnummer == dskk.AZAG);

                            if (dskk.MMNA)
                            {
                                if (!string.IsNullOrWhiteSpace(dskk.DBNA.FMNA))
                                {
                                    query = query.Where(x => x.Nachname == dskk.DBNA.FMNA);
                                }
                                if (!string.IsNullOrWhiteSpace(dskk.DBNA.VONA))
                                {
                                    query = query.Where(x => x.Vorname == dskk.DBNA.VONA);
                                }
                            }
                            var select = query
                                .Select(x => x.Firma.Id)
                                .ToList()
                                .Select(x => (int?)x).FirstOrDefault();
                            companyId = select ?? defaultCompanyId;

                            break;
                    }

                    yield return new Tuple<int?, IDatensatz>(companyId, dskk);
                }
            }
        }

        /// <summary>
        /// Like ProcessDskk01, except that when several companies match, an empty or null AZAG
        /// skips the person query and takes defaultCompanyId directly. A whitespace-only AZAG still
        /// runs the query.
        /// </summary>
        private static IEnumerable<Tuple<int?, IDatensatz>> ProcessDskk03(ISession session, IEnumerable<DSKK03> records, ILookup<string, int> companyIds, int? defaultCompanyId)
        {
            foreach (var dskk in records)
            {
                {
                    var bnr = dskk.BBNRAG;
                    var foundCompanies = companyIds[bnr].ToList();
                    int? companyId;
                    switch (foundCompanies.Count)
                    {
                        case 0:
                            companyId = null;
                            break;

                        case 1:
                            companyId = foundCompanies.Single();
                            break;

                        default:
                            // IsNullOrEmpty, not IsNullOrWhiteSpace, decides here, so a value of
                            // blanks is searched as a Personalnummer.
                            if (!string.IsNullOrEmpty(dskk.AZAG))
                            {
                                var query = session
                                    .Query<Person>().Where(x =>
                                        foundCompanies.Contains(x.Firma.Id) && x.Personalnummer == dskk.AZAG);

                                if (dskk.MMNA)
                                {
                                    if (!string.IsNullOrWhiteSpace(dskk.DBNA.FMNA))
                                    {
                                        query = query.Where(x => x.Nachname == dskk.DBNA.FMNA);
                                    }
                                    if (!string.IsNullOrWhiteSpace(dskk.DBNA.VONA))
                                    {
                                        query = query.Where(x => x.Vorname == dskk.DBNA.VONA);
                                    }
                                }
                                var select = query
                                    .Select(x => x.Firma.Id)
                                    .ToList()
                                    .Select(x => (int?)x).FirstOrDefault();
                                companyId = select ?? defaultCompanyId;


                                break;
                            }

                            companyId = defaultCompanyId;
                            break;
                    }

                    yield return new Tuple<int?, IDatensatz>(companyId, dskk);
                }
            }
        }


        /// <summary>
        /// Same rules as ProcessDskk03, applied to DSKK04 records, including the direct default
        /// when AZAG is empty.
        /// </summary>
        private static IEnumerable<Tuple<int?, IDatensatz>> ProcessDskk04(ISession session, IEnumerable<DSKK04> records, ILookup<string, int> companyIds, int? defaultCompanyId)
        {
            foreach (var dskk in records)
            {
                {
                    var bnr = dskk.BBNRAG;
                    var foundCompanies = companyIds[bnr].ToList();
                    int? companyId;
                    switch (foundCompanies.Count)
                    {
                        case 0:
                            companyId = null;
                            break;

                        case 1:
                            companyId = foundCompanies.Single();
                            break;

                        default:
                            if (!string.IsNullOrEmpty(dskk.AZAG))
                            {
                                var query = session
                                    .Query<Person>().Where(x =>
                                        foundCompanies.Contains(x.Firma.Id) && x.Personalnummer == dskk.AZAG);

                                if (dskk.MMNA)
                                {
                                    if (!string.IsNullOrWhiteSpace(dskk.DBNA.FMNA))
                                    {
                                        query = query.Where(x => x.Nachname == dskk.DBNA.FMNA);
                                    }
                                    if (!string.IsNullOrWhiteSpace(dskk.DBNA.VONA))
                                    {
                                        query = query.Where(x => x.Vorname == dskk.DBNA.VONA);
                                    }
                                }
                                var select = query
                                    .Select(x => x.Firma.Id)
                                    .ToList()
                                    .Select(x => (int?)x).FirstOrDefault();
                                companyId = select ?? defaultCompanyId;

                                break;
                            }

                            companyId = defaultCompanyId;
                            break;
                    }

                    yield return new Tuple<int?, IDatensatz>(companyId, dskk);
                }
            }
        }
    }
}
