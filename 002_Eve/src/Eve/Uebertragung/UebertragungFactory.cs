/*
 * Chooses and builds the IUebertragung object for a transmission or for pending acknowledgements.
 * CreateUebertragung rejects ELENA and sends Elster directly. For other methods it checks the
 * sender's Betriebsnummer against the certificate, may switch a GkvKomServer transmission to an SV
 * method, and then wraps the handler factory for the final method in UebertragungCompatibility.
 * CreateSvQuittierung loads recent feedback needing acknowledgement for one mandant and narrows it
 * by message type, method and the injected acknowledge filter. It returns an acknowledging
 * UebertragungCompatibility, or null when nothing remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Eve.MeldeDaten;

using Quanedex.Common.OSTC;

using Quanedex.Entities;
using Eve.DB;
using NHibernate;
using NHibernate.Linq;
using Microsoft.Extensions.DependencyInjection;
using Eve.Uebertragung.Filters;
using Quanedex.Common;


namespace Eve.Uebertragung
{
    /// <summary>
    ///     Zuständig um die Klassen, die File verarbeiten, zu erstellen.
    /// </summary>
    internal static class UebertragungFactory
    {
        #region Methods
        public static IUebertragung CreateUebertragung(EveMain eveMain, ISession session, EveDatenSendung sendung, AbsenderOnlineversand info)
        {
            EveUebertragungsVerfahren verfahren = sendung.Verfahren;

            // ELENA is refused outright with NotSupportedException before anything else is read.
            if (verfahren == EveUebertragungsVerfahren.EveUvElena)
            {
                throw new NotSupportedException("Das ELENA-Verfahren wird nicht mehr unterstützt.");
            }

            // Elster returns before the message bytes are parsed, so neither the Betriebsnummer
            // check nor the method switch applies to it.
            if (verfahren == EveUebertragungsVerfahren.EveUvProtokollElster)
            {
                return new UebertragungElster(eveMain, session, sendung);
            }

            // Parsing yields null when the file is not a MessageInfo, and then the Betriebsnummer
            // check is skipped.
            MessageInfo mdd = EveFileInfo.FromBytes(sendung.MeldeDaten.Daten, sendung.MeldeDaten.DateiName) as MessageInfo;
            if (mdd != null && sendung.Verfahren != EveUebertragungsVerfahren.EveUvProtokollElster && !BnIstGueltig(mdd, info))
            {
                throw new EveException("Die Betriebsnummer des Absenders muss identisch sein mit der Betriebsnummer des Zertifikatsinhabers. Bitte prüfen Sie diese Angaben und senden Sie danach Ihre Datei(en) erneut.");
            }

            // Entscheidung für ExtraSvMeldung-Verfahren treffen
            // Vorgehensweise:
            // 1. Prüfen, ob für Empfänger-Betriebsnummer der Meldung ein ExtraSvMeldung-Server konfiguriert ist
            // 2. Falls ja, ExtraSvMeldung-Protokoll verwenden, sonst ExtraCrypt
            if (verfahren == EveUebertragungsVerfahren.EveUvGkvKomServer)
            {
                // The check is keyed by the recipient Betriebsnummer from the Kommunikationssatz.
                // DSRV messages become SvMeldung and all others SvAntrag.
                string bn = mdd.Kommunikationssatz.BetriebsnummerEmpfaenger;
                string url;

                bool isExtraSvMeldung = ExtraSvMeldung.ExtraSvKonfig.UebertragungMoeglich(mdd, bn, out url);
                if (isExtraSvMeldung)
                {
                    if (TransferUtilities.IsDsrvMessage(mdd))
                    {
                        verfahren = EveUebertragungsVerfahren.EveUvSvMeldung;
                    }
                    else
                    {
                        verfahren = EveUebertragungsVerfahren.EveUvSvAntrag;
                    }
                    // Writing the choice back to the entity is required because GetFactory below
                    // reads sendung.Verfahren, not the local variable.
                    sendung.Verfahren = verfahren;
                }
            }

            if (verfahren == EveUebertragungsVerfahren.EveUvSvAntrag)
            {
                if (SvDatenSendungSperren(sendung))
                {
                    Log.Info("Vorherige Sendung mit gleicher Dateifolgenummer noch nicht abgeschlossen");
                    throw new EveException("Erneuter Versand der Datensendung " + sendung.MeldeDaten.DateiName + " an den GKV-KomServer erst möglich, nachdem der vorherige Versand abgeschlossen ist, d.h. quittiert wurde");
                }
            }

            // The handler lookup uses the final method plus the message's VerfahrensKuerzel. With
            // no factory, the error is logged and null is returned instead of throwing.
            var factory = TransferHandlerFactories.GetFactory(sendung.Verfahren, sendung.MeldeDaten.VerfahrensKuerzel);
            if (factory != null)
            {
                return new UebertragungCompatibility(eveMain, session, sendung, factory);
            }

            Log.Error("[UebertragungFactory.createUebertragung] Verfahren nicht implementiert ("
                + sendung.Verfahren.ToString() + ")");

            return null;
        }

        public static IUebertragung CreateSvQuittierung(ISession session, EveMain eveMain, Mandant mandant, EveUebertragungsVerfahren method)
        {
            return CreateSvQuittierung(session, eveMain, mandant, method, null);
        }

        public static IUebertragung CreateSvQuittierung(ISession session, EveMain eveMain, Mandant mandant,
            EveUebertragungsVerfahren method, EveMeldeDatenVerfahrensKuerzel? procedure)
        {
            // Only feedback newer than 90 days (measured in UTC), with IsAckRequired set and
            // belonging to this mandant, is considered. The query has not yet run at this point.
            var oldest = DateTime.UtcNow.Subtract(TimeSpan.FromDays(90));
            var acks = session.Query<EveServerFeedback>().Where(x => x.IsAckRequired)
                .Where(x => x.Mandant == mandant).Where(x => x.Timestamp > oldest);
            // A null procedure becomes the enum's default value. With Unbekannt, a fixed set of
            // message types is taken under the given method, GkvKomServer or ExtraCrypt; otherwise
            // only exact matches of method and procedure are taken.
            var factoryProcedure = procedure.GetValueOrDefault();
            if (factoryProcedure == EveMeldeDatenVerfahrensKuerzel.Unbekannt)
            {
                acks = acks.Where(x => (x.MessageType == EveMeldeDatenVerfahrensKuerzel.GkvKvdvDatenlieferungNeu
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.GkvKvdvDatenlieferungNeuOhneDtaKGAnlage
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.GkvKvdvGesamterMonatNeu
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.GkvDeuev
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.EevGenericRequestFile
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.EevGenericDatapoolFile
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.EevGenericDispatchDocument
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.EevGenericDocumentPlus
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.GkvSonMandant
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.ElsterGenericDispatchDocument
                    || x.MessageType == EveMeldeDatenVerfahrensKuerzel.SvForderungen)
                    && (x.TransferMethod == method
                        || x.TransferMethod == EveUebertragungsVerfahren.EveUvGkvKomServer
                        || x.TransferMethod == EveUebertragungsVerfahren.EveUvExtraCrypt));
            }
            else
            {
                acks = acks.Where(x => x.TransferMethod == method).Where(x => x.MessageType == factoryProcedure);
            }

            // ToList runs the database query, and the filter from the service provider is then
            // applied in memory per TransferMethod and MessageType.
            var cachedAcks = acks.ToList();
            var filter = DSystem.ServiceProvider.GetRequiredService<ITransferProcedureFilterFactory>().CreateAcknowledge();
            cachedAcks = cachedAcks.Where(x => filter.IsEnabled(x.TransferMethod, x.MessageType)).ToList();

            if (cachedAcks.Count > 0)
            {
                // The same factoryProcedure, possibly Unbekannt, selects the handler factory used
                // for acknowledging.
                return new UebertragungCompatibility(eveMain, session, cachedAcks, TransferHandlerFactories.GetFactory(method, factoryProcedure));
            }

            return null;
        }

        private static bool SvDatenSendungSperren(EveDatenSendung aktuelleDatenSendung)
        {
            bool holeDatenSendung = false;
            return holeDatenSendung;

        }


        /// <summary>
        ///     Überprüft ob die Betriebsnummer des Absenders im aktuellen Verfahren mit der Betriebsnummer des
        ///     hinterlegten Zertifikats übereinstimmt.
        /// </summary>
        /// <param name="mdd">
        ///     Meldedatendatei, aus der die Betriebsnummer des Absenders ausgelesen wird.
        /// </param>
        /// <param name="info">
        ///     Betriebsnummer des Zertifikats.
        /// </param>
        /// <returns>
        ///     true   => BN's stimmen überein
        ///     false  => BN's stimmen nicht überein
        /// </returns>
        private static bool BnIstGueltig(MessageInfo mdd, AbsenderOnlineversand info)
        {
            // Both Betriebsnummern are trimmed and compared with ordinal, case-sensitive equality,
            // so ' 12345678' matches '12345678 '. Only the first Vorlaufsatz is used.
            bool ergebnis = false;
            try
            {
                string zertBn = info.Betriebsnummer;
                if (mdd.Vorlaufsaetze.First().BetriebsnummerAbsender.Trim().Equals(zertBn.Trim()))
                {
                    ergebnis = true;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, such as First on empty Vorlaufsaetze or a null certificate
                // number, is logged and rethrown, so CreateUebertragung fails rather than treating
                // the check as false.
                Log.Error(ex, "Fehler bei Überprüfung der Betriebsnummern");
                throw;
            }
            return ergebnis;
        }


        #endregion

        #region Properties

        /// <summary>
        ///     Der Logger.
        /// </summary>
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();


        #endregion
    }
}
