using System.Collections.Generic;
using System.Linq;
using Eve.Uebertragung.DaBPV;
using Eve.Uebertragung.Dsrv;
using Eve.Uebertragung.EuBp;
using Eve.Uebertragung.Gkv;
using NHibernate;
using Quanedex.Entities;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Sends transmissions to a communication server, fetches their processing results and
    /// acknowledges them.
    /// </summary>
    public interface ITransferMethodHandler
    {
        ITransferMethodHandlerCapabilities Capabilities { get; }

        string KommunikationsserverBetriebsnummer { get; }

        void Send(IReadOnlyCollection<EveDatenSendung> transmissions);

        IReadOnlyCollection<EveServerFeedback> QueryProcessingResult(IReadOnlyCollection<EveDatenSendung> transmissions);

        void AcknowledgeProcessingResult(IReadOnlyCollection<EveServerFeedback> ackRequests);
    }

    public interface ITransferMethodHandlerFactory
    {
        bool CanHandle(EveUebertragungsVerfahren method);

        bool CanProcess(EveMeldeDatenVerfahrensKuerzel messageType);

        ITransferMethodHandler CreateHandler(EveMain app, ISession session);
    }

    /// <summary>
    /// The transfer handlers by transfer method. Of the factories for the method, the first that
    /// takes the procedure is chosen, else the first for the method; null when none takes the method.
    /// </summary>
    public static class TransferHandlerFactories
    {
        private static readonly ITransferMethodHandlerFactory[] Factories =
        {
            new EuBpTransferMethodHandlerFactory(),
            new Extra13TransferMethodHandlerFactory(),
            new GkvTransferMethodHandlerFactory(),
            new DaBPVTransferMethodHandlerFactory(),
            new DsrvTransferMethodHandlerFactory(),
        };

        public static ITransferMethodHandlerFactory GetFactory(EveUebertragungsVerfahren method, EveMeldeDatenVerfahrensKuerzel messageType)
        {
            var candidates = Factories.Where(x => x.CanHandle(method)).ToList();
            return candidates.FirstOrDefault(x => x.CanProcess(messageType)) ?? candidates.FirstOrDefault();
        }
    }
}

namespace Eve.Uebertragung.Gkv
{
    /// <summary>
    /// The GKV communication server: DEÜV and the other GKV procedures, sent and fetched over eXTra 1.4.
    /// </summary>
    public class GkvTransferMethodHandlerFactory : ITransferMethodHandlerFactory
    {
        public bool CanHandle(EveUebertragungsVerfahren method)
        {
            switch (method)
            {
                case EveUebertragungsVerfahren.Gkv:
                case EveUebertragungsVerfahren.EveUvGkvKomServer:
                case EveUebertragungsVerfahren.EveUvSvAntrag:
                case EveUebertragungsVerfahren.EveUvExtraCrypt:
                case EveUebertragungsVerfahren.Stapel:
                case EveUebertragungsVerfahren.Online:
                case EveUebertragungsVerfahren.OnlineSonstige:
                case EveUebertragungsVerfahren.Firmenmantelverfahren:
                case EveUebertragungsVerfahren.VerbindungGbaServer:
                    return true;
                default:
                    return false;
            }
        }

        public bool CanProcess(EveMeldeDatenVerfahrensKuerzel messageType) => true;

        public ITransferMethodHandler CreateHandler(EveMain app, ISession session) => new GkvTransferMethodHandler(session);
    }
}

namespace Eve.Uebertragung.EuBp
{
    /// <summary>
    /// Feedback of the euBP server is kept under the transfer method Extra13; it is acknowledged
    /// by the euBP handler.
    /// </summary>
    public class Extra13TransferMethodHandlerFactory : ITransferMethodHandlerFactory
    {
        public bool CanHandle(EveUebertragungsVerfahren method) => method == EveUebertragungsVerfahren.Extra13;

        public bool CanProcess(EveMeldeDatenVerfahrensKuerzel messageType) =>
            messageType == EveMeldeDatenVerfahrensKuerzel.EuBP || messageType == EveMeldeDatenVerfahrensKuerzel.HinweiseE617;

        public ITransferMethodHandler CreateHandler(EveMain app, ISession session) => new EuBpTransferMethodHandler(session);
    }
}
