using System.Linq;
using Eve.MeldeDaten;
using NLog;
using Quanedex.Oluemp.KomServer;

namespace Eve.Util
{
    /// <summary>Writes a fetched reply to the log: the package it came in and the records it holds, by kind.</summary>
    public static class MeldungLogger
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public static void Log(IExtraPackage package, Message message)
        {
            var records = message.Datensaetze.GroupBy(x => x.KE).Select(x => $"{x.Key}: {x.Count()}");
            var errors = message.Datensaetze.Sum(x => x.DBFE.Count(e => e.IsError()));
            _log.Info("Rückmeldung {0} (Antwort {1}, Empfänger {2}): {3}; Fehler: {4}",
                package.DataName, package.ResponseId, package.ReceiverId, string.Join(", ", records), errors);
        }
    }
}
