/*
 * Base for sending one data delivery. The constructor parses the delivery's stored message data
 * into Mdd, and Send checks the sender company number before handing off to the subclass's
 * SendInternal. A parse failure is logged and rethrown as EveException, so no instance exists
 * without Mdd. A number mismatch returns HttpNichtVersendet without calling SendInternal.
 */
using NLog;
using System;
using System.Linq;
using Quanedex.Entities;
using Eve.MeldeDaten;
using Eve.MeldeDaten.Abtractions;

namespace Eve.Uebertragung
{
    internal abstract class AbstractUebertragung : IUebertragung
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public EveMain EveApp { get; private set; }

        protected EveDatenSendung Sendung;
        protected MessageInfo Mdd;
        protected AbsenderOnlineversand Info { get; private set; }
        /// <summary>
        /// Both numbers are filled in by BnMatch and are read only to build Send's error text, so
        /// BnMatch must run first.
        /// </summary>
        private string _ownBn;
        private string _mddAbsenderBn;

        protected AbstractUebertragung(EveMain app, EveDatenSendung sendung, AbsenderOnlineversand info)
        {
            // A null delivery throws at once, before any parsing is attempted.
            if (sendung == null)
                throw new ArgumentNullException(nameof(sendung));
            Info = info;

            EveApp = app;
            Sendung = sendung;
            try
            {
                Mdd = MessageInfo.Create(Message.Read(Sendung.MeldeDaten.Daten), Sendung.MeldeDaten.DateiName, Sendung.MeldeDaten.VerfahrensKuerzel);
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Erstellung des Meldedatensatzes aus Datensendung fehlgeschlagen");
                throw new EveException("Erstellung des Meldedatensatzes aus Datensendung fehlgeschlagen", e);
            }
            Log.Debug("Meldedatensatz aus Datensendung erstellt");
        }

        public UebertragungReturnInfo Send()
        {
            if (!BnMatch())
            {
                var error = "Betriebsnummer in Meldedaten (" + _mddAbsenderBn + ") stimmt nicht mit der in den Einstellungen gespeicherten Betriebsnummer (" + _ownBn + @") überein!";
                Log.Error("Daten nicht versendet (" + error + ")");
                return new UebertragungReturnInfo(UebertragungReturnCode.HttpNichtVersendet, "Daten nicht versendet", error);
            }
            return SendInternal();
        }

        /// <summary>
        /// Subclasses perform the actual transfer; Send is the entry point that guards it.
        /// </summary>
        public abstract UebertragungReturnInfo SendInternal();

        private bool BnMatch()
        {
            // Only the first Vorlaufsatz is compared, and First throws if the message has none.
            _mddAbsenderBn = Mdd.Vorlaufsaetze.First().BetriebsnummerAbsender;
            _ownBn = Info.Betriebsnummer;
            return _mddAbsenderBn == _ownBn;
        }
    }
}
