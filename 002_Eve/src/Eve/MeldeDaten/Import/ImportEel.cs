using System.Linq;
using NHibernate;
using NHibernate.Linq;
using NLog;
using Quanedex.Entities;

namespace Eve.MeldeDaten.Import
{
    /// <summary>
    /// Takes over the Mandant's pending replies of the EEL procedure (kept by EvePendingResponseHandler):
    /// each reply is read and written to the message protocol, with its errors (DBFE) or "OK", and then
    /// leaves the pending replies. A reply that cannot be read stays pending.
    /// </summary>
    public class ImportEel
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly ISession _session;
        private readonly Mandant _mandant;

        public ImportEel(ISession session, Mandant mandant)
        {
            _session = session;
            _mandant = mandant;
        }

        /// <summary>Returns the number of replies taken over.</summary>
        public int Import()
        {
            var verfahren = EveMeldeDatenVerfahrensKuerzel.EEL.ToString();
            var pending = _session.Query<EvePending>().Where(x => x.Mandant.Id == _mandant.Id && x.Verfahren == verfahren).ToList();
            var count = 0;
            foreach (var reply in pending)
            {
                MessageInfo info;
                try
                {
                    info = MessageInfo.Create(reply.Daten, reply.Dateiname, EveMeldeDatenVerfahrensKuerzel.EEL);
                }
                catch (System.Exception ex)
                {
                    _log.Warn(ex, "EEL-Rückmeldung {0} kann nicht gelesen werden", reply.Dateiname);
                    continue;
                }

                var errors = info.Message.Datensaetze.SelectMany(x => x.DBFE).Where(x => x.IsError()).Select(x => x.FE).ToList();
                var protocol = info.CreateProtocolEntry("EelImport");
                protocol.Mandant = _mandant;
                protocol.Response = errors.Count == 0 ? "OK" : string.Join("\n", errors);
                protocol.IsError = errors.Count != 0;
                _session.Save(protocol);
                _session.Delete(reply);
                count++;
            }

            return count;
        }
    }
}
