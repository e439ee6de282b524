/*
 * Wraps an ITransferMethodHandler from a factory behind IUebertragung, and the constructor picks
 * one of two modes: a single transmission, or a batch of server feedback to acknowledge. Send
 * routes a transmission by its VersandStatus to delivery or to fetching results; otherwise it
 * acknowledges the batch. Every handler call runs inside GuardedAction, which turns exceptions
 * into UebertragungReturnInfo codes instead of letting them escape. Fetching results saves each
 * returned feedback in the session. When allowed, it then acknowledges that feedback together with
 * matching stored feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Common;
using Eve.MeldeDaten;
using Eve.Uebertragung.Support;
using Eve.Uebertragung.Vb;
using Quanedex.Entities;
using NHibernate;
using NHibernate.Linq;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Kapselt den Zugriff zwischen Eve und dem Übertragungsverfahren einer Datensendung.
    /// </summary>
    /// <seealso cref="ITransferMethodHandler" />
    internal class UebertragungCompatibility : IUebertragung
    {
        public ISession Session { get; private set; }
        public ITransferMethodHandler Handler { get; private set; }
        public EveDatenSendung Transmission { get; private set; }
        public IReadOnlyCollection<EveServerFeedback> AckRequests { get; private set; }

        /// <summary>
        /// Transmission mode: AckRequests stays null, and Send dispatches on the transmission's
        /// status.
        /// </summary>
        public UebertragungCompatibility(EveMain app, ISession session, EveDatenSendung transmission,
            ITransferMethodHandlerFactory handlerFactory)
        {
            Session = session;
            Transmission = transmission;
            Handler = handlerFactory.CreateHandler(app, Session);
        }

        /// <summary>
        /// Acknowledge mode: Transmission stays null, so Send goes straight to SendAckRequests with
        /// this collection.
        /// </summary>
        public UebertragungCompatibility(EveMain app, ISession session, IReadOnlyCollection<EveServerFeedback> ackRequests, 
            ITransferMethodHandlerFactory handlerFactory)
        {
            Session = session;
            AckRequests = ackRequests;
            Handler = handlerFactory.CreateHandler(app, Session);
        }

        public UebertragungReturnInfo Send()
        {
            if (Transmission != null)
            {
                switch (Transmission.VersandStatus)
                {
                    case EveVersandStatus.ZumVersandBereit: return DeliverData(Transmission);
                    case EveVersandStatus.ZumAbrufBereit: return QueryResponse(Transmission);
                    // Any other status, such as InArbeit, makes no handler call and returns None,
                    // which IsSuccess treats as no success.
                    default: return new UebertragungReturnInfo(UebertragungReturnCode.None);
                }
            }

            return SendAckRequests(AckRequests);
        }

        /// <summary>
        /// Catch order matters: the two transfer exceptions and WebException must come before
        /// System.Exception, which maps everything else to HttpNichtVersendet. None of the handlers
        /// rethrows, so callers see only return codes.
        /// </summary>
        private UebertragungReturnInfo GuardedAction(Func<UebertragungReturnInfo> action)
        {
            try
            {
                return action.Invoke();
            }
            catch (TransferProtocolException ex)
            {
                return new UebertragungReturnInfo(UebertragungReturnCode.ProcessingError,
                    "Fehler beim eXTra-Aufbau", ex.Message);
            }
            catch (TransferContentException ex)
            {
                return new UebertragungReturnInfo(UebertragungReturnCode.ProcessingError,
                    "Fehler beim eXTra-Inhalt", ex.Message);
            }
            catch (System.Net.WebException ex)
            {
                return new UebertragungReturnInfo(UebertragungReturnCode.UebertragungsFehler,
                    "Fehler bei der Kommunikation", HttpVersand.GetMsgFromWebException(ex));
            }
            catch (System.Exception ex)
            {
                return new UebertragungReturnInfo(UebertragungReturnCode.HttpNichtVersendet,
                    "Fehler", ex.Message);
            }
        }

        private UebertragungReturnInfo DeliverData(EveDatenSendung transmission)
        {
            return GuardedAction(() =>
            {
                Handler.Send(new List<EveDatenSendung> {transmission});
                return new UebertragungReturnInfo(UebertragungReturnCode.Ok);
            });
        }

        private UebertragungReturnInfo SendAckRequests(IReadOnlyCollection<EveServerFeedback> ackRequests)
        {
            return GuardedAction(() =>
            {
                Handler.AcknowledgeProcessingResult(ackRequests);
                return new UebertragungReturnInfo(UebertragungReturnCode.Ok);
            });
        }

        private UebertragungReturnInfo QueryResponse(EveDatenSendung transmission)
        {
            return GuardedAction(() =>
            {
                // Snapshot of all stored feedback still needing acknowledgement, keyed by
                // TrackingId. It is taken before the handler call and before the saves below. The
                // lookup yields an empty sequence for an unknown key.
                var acknowlededAcks = Session.Query<EveServerFeedback>().Where(x => x.IsAckRequired).ToLookup(x => x.TrackingId);
                var results = Handler.QueryProcessingResult(new List<EveDatenSendung> {transmission});

                // Bestaetigungen speichern (der Aufruf von QueryProcessingResult erzeugt die zu speichernden Objekte)
                var allFeedback = new List<EveServerFeedback>();
                foreach (var ackRequest in results)
                {
                    // Stored feedback counts only when TrackingId, TransferMethod and MessageType
                    // all match. For example, a result T1 with two such stored entries adds three
                    // items: the two plus itself.
                    var feedback = acknowlededAcks[ackRequest.TrackingId]
                        .Where(x => x.TransferMethod == ackRequest.TransferMethod
                            && x.MessageType == ackRequest.MessageType).ToList();
                    allFeedback.AddRange(feedback);
                    allFeedback.Add(ackRequest);
                    Session.Save(ackRequest);
                }

                // Bestaetigungen am Server quittieren
                if (DApplicationModeInfo.IsAcknowledgeAllowed)
                {
                    try
                    {
                        // The returned info is discarded, so a failed acknowledgement leaves this
                        // method's result Ok.
                        SendAckRequests(allFeedback);
                    }
                    catch
                    {
                    }
                }
                
                return new UebertragungReturnInfo(UebertragungReturnCode.Ok);
            });
        }
    }
}
