using System;
using System.Collections.Generic;
using System.Linq;
using Deuev.Pocos;
using NHibernate;
using NHibernate.Linq;
using Quanedex.Entities;

namespace Eve.MeldeDaten.Import
{
    /// <summary>
    /// Takes over the health insurers' replies of the reimbursement procedure (AAG) for the companies
    /// of a Mandant. Each reply record is assigned to a company: through the company message it
    /// answers (its DSID is the id of a <see cref="FirmaMeldungGKV"/>), else by the employer number in
    /// the record. Each company gets the reply once per file and sender. The import is Ok when every
    /// record found its company.
    /// </summary>
    public abstract class ImportAag
    {
        private readonly ISession _session;
        protected ImportAag(ISession session, Mandant mandant)
        {
            // The companies handed to Import are those of the Mandant.
            _session = session;
        }

        /// <summary>The reply records of the layout with the reply type, employer number and record id of each.</summary>
        protected abstract IEnumerable<(FirmaRueckmeldungTyp Typ, string Betriebsnummer, string Dsid)> Datensaetze(Message message);

        public AakImportResult Import(MessageInfo messageInfo, List<Firma> firmen)
        {
            var now = DateTime.Now;
            var absender = messageInfo.AbsenderBetriebsnummer;
            var meldungen = new List<FirmaMeldungGKV>();
            var status = ImportStatus.Ok;
            var records = Datensaetze(messageInfo.Message).ToList();
            if (records.Count == 0)
                status = ImportStatus.Error;

            foreach (var (typ, betriebsnummer, dsid) in records)
            {
                var meldung = string.IsNullOrWhiteSpace(dsid) ? null : _session.Get<FirmaMeldungGKV>(dsid.Trim());
                var firma = meldung != null && firmen.Contains(meldung.Firma)
                    ? meldung.Firma
                    : firmen.FirstOrDefault(x => !string.IsNullOrEmpty(x.Betriebsnummer) && x.Betriebsnummer == betriebsnummer);
                if (firma == null)
                {
                    status = ImportStatus.Error;
                    continue;
                }

                if (meldung?.Firma == firma && !meldungen.Contains(meldung))
                    meldungen.Add(meldung);

                var fileName = messageInfo.Dateiname.OriginalName;
                if (_session.Query<FirmaRueckmeldung>().Where(x => x.Type == typ && x.Firma.Id == firma.Id && x.FileName == fileName).ToList().Any(x => x.Text1 == absender))
                    continue;

                _session.Save(new FirmaRueckmeldung
                {
                    Type = typ,
                    Status = (int)FirmaRueckmeldungStatus.Uebernommen,
                    Change = now,
                    Create = now,
                    Firma = firma,
                    FileName = fileName,
                    Data = messageInfo.Message.SourceData,
                    Text1 = absender,
                });
                _session.Flush();
            }

            return new AakImportResult(status, meldungen);
        }
    }

    /// <summary>The layout until 2016: the replies come as DSRA records.</summary>
    public class ImportAag201601 : ImportAag
    {
        public ImportAag201601(ISession session, Mandant mandant) : base(session, mandant)
        {
        }

        protected override IEnumerable<(FirmaRueckmeldungTyp Typ, string Betriebsnummer, string Dsid)> Datensaetze(Message message) =>
            message.DSRAV01.Select(x => (FirmaRueckmeldungTyp.DSRA01, x.BBNRAG, x.DSID))
                .Concat(message.DSRAV02.Select(x => (FirmaRueckmeldungTyp.DSRA02, x.BBNRAG, x.DSID)));
    }

    /// <summary>The layout from 2017: the replies come as DSKK records, without the id of the company message.</summary>
    public class ImportAag201701 : ImportAag
    {
        public ImportAag201701(ISession session, Mandant mandant) : base(session, mandant)
        {
        }

        protected override IEnumerable<(FirmaRueckmeldungTyp Typ, string Betriebsnummer, string Dsid)> Datensaetze(Message message) =>
            message.Datensaetze.OfType<DSKK>().Select(x => (FirmaRueckmeldungTyp.DSKK, x.BBNRAG, (string)null));
    }
}
