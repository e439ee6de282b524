using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Eve.Uebertragung.ExtraSvMeldung;
using NHibernate;
using Quanedex.Communication;
using Quanedex.Entities;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Base of the eXTra transfer handlers: the exchange of one request with a communication server
    /// as an HTTP POST, and the record of each transfer on its transmission.
    /// </summary>
    public abstract class ExtraTransferMethodHandler : ITransferMethodHandler
    {
        protected ExtraTransferMethodHandler(ISession session)
        {
            Session = session;
        }

        public ISession Session { get; }

        /// <summary>How long one exchange with the server may take.</summary>
        protected TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        public abstract ITransferMethodHandlerCapabilities Capabilities { get; }

        public abstract string KommunikationsserverBetriebsnummer { get; }

        public abstract void Send(IReadOnlyCollection<EveDatenSendung> transmissions);

        public abstract IReadOnlyCollection<EveServerFeedback> QueryProcessingResult(IReadOnlyCollection<EveDatenSendung> transmissions);

        public abstract void AcknowledgeProcessingResult(IReadOnlyCollection<EveServerFeedback> ackRequests);

        /// <summary>
        /// Posts the request to the server and returns its answer. When the simulation is switched
        /// on in the settings, it answers instead of the server. A failed exchange throws a
        /// WebException.
        /// </summary>
        protected virtual byte[] Transfer(AbsenderOnlineversand absender, Uri url, byte[] request, ITransferSimulation simulation)
        {
            if (simulation != null && simulation.IsSimulationActive)
                return simulation.SimulateTransfer(url, request);

            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml; charset=utf-8";
            webRequest.Timeout = webRequest.ReadWriteTimeout = (int)Timeout.TotalMilliseconds;
            webRequest.Credentials = EveMain.Instance.Credentials;
            var proxy = ProxyConfiguration.CreateProxy();
            if (proxy != null)
                webRequest.Proxy = proxy;
            webRequest.ContentLength = request.Length;
            using (var stream = webRequest.GetRequestStream())
                stream.Write(request, 0, request.Length);

            using (var response = webRequest.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var result = new MemoryStream())
            {
                stream.CopyTo(result);
                return result.ToArray();
            }
        }

        protected EveUebertragung AddTransfer(ExtraSvStep step, string trackingId, EveDatenSendung transmission, byte[] request,
            byte[] response, bool isSuccess, EveUebertragungsArt type, bool isTransferStepFinished)
        {
            return TransferUtilities.AddTransfer(step, Session, trackingId, transmission, request, response, isSuccess, type, isTransferStepFinished);
        }
    }
}
