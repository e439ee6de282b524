/*
 * Sends an Elster transmission by handing it to EricSupplyTransfer; fetching results is rejected.
 */
using Quanedex.Common;
using Quanedex.Entities;
using Eve.Exception;
using Eve.MeldeDaten;
using Eve.Uebertragung.ElsterEric;
using NHibernate;

namespace Eve.Uebertragung
{
    internal class UebertragungElster : IUebertragung
    {
        private readonly ISession _session;
        private EveDatenSendung Sendung { get; set; }
        private EveMain EveApp { get; set; }

        public UebertragungElster(EveMain eveMain, ISession session, EveDatenSendung sendung)
        {
            _session = session;
            Sendung = sendung;
            EveApp = eveMain;

            // Construction rejects a transmission that is ready for fetching. Otherwise it sets
            // the status to InArbeit at once, before Send is called.
            if (sendung.VersandStatus == EveVersandStatus.ZumAbrufBereit)
            {
                throw new ElsterException("Ein Abruf ist mit dieser Klasse nicht möglich (bitte wenden Sie sich an den Kundendienst, dies ist ein Fehler)");
            }

            sendung.VersandStatus = EveVersandStatus.InArbeit;

        }

        public UebertragungReturnInfo Send()
        {

            // A new EricSupplyTransfer with this class's logger is built on every call, and its
            // result is returned as is.
            var eric = new EricSupplyTransfer(EveApp, _session, NLog.LogManager.GetCurrentClassLogger(), Sendung);
            return eric.Execute();
        }
    }
}
