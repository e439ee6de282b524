/*
 * Routes an incoming eAU response to the handler for its yearly version and turns that handler's
 * output into a ResponseHandlerBase.Result. ProcessEau stores the raw file, reads the payload
 * header, picks a factory from VersionHandlerFactories by Jahresversion, and lets the created
 * handler fill a list of transfers and a list of error texts. File-level errors go to the base
 * class's ProcessFileError under the eAU procedure code. The IResponseHandler members forward to
 * these two methods.
 */
using System;
using System.Collections.Generic;
using Quanedex.Entities;
using Deuev.Xml;
using Eve.MeldeDaten;
using Eve.Uebertragung.Eau;
using NHibernate;

namespace Eve.Uebertragung
{
    public class EauResponseHandler : ResponseHandlerBase, IResponseHandler
    {
        public EauResponseHandler(ISession session)
            : base(session)
        {
        }

        public ResponseHandlerBase.Result ProcessEau(EveFileInfo file, Mandant mandant)
        {
            // Runs before any check, so files that are rejected just below as unknown or
            // unexpected are stored as well.
            SaveResponseBlob(file, "eAURueck", "eAU", "eaudata.xml");

            PayloadInfo info;
            // An unreadable payload header and a Jahresversion without a registered factory both
            // give the same error result.
            if (!new Deuev.eAU.PayloadUtility().TryGetInfo(file.Data, out info) ||
                !VersionHandlerFactories.TryGetValue(info.Jahresversion, out Func<ISession, Mandant, PayloadInfo, EauVersionHandler> handlerFactory))
                return ResponseHandlerBase.Result.Error("Der Typ der Rückmeldung kann von dieser Programmversion nicht verarbeitet werden.");

            // AGTOS-V containers are refused even when their version has a factory.
            if (info.ContainerType == ContainerType.AGTOS_V)
                return ResponseHandlerBase.Result.Error("Erhalt von unerwartetem AGTOSV-Datensatz.");

            EauVersionHandler handler = handlerFactory.Invoke(Session, mandant, info);

            var packageTransfers = new List<EveDatenSendung>();
            var errors = new List<string>();

            // An exception from the handler becomes one more error text; transfers it added before
            // throwing are still returned.
            try
            {
                handler.Process(file.Data, packageTransfers, errors);
            }
            catch (System.Exception ex)
            {
                errors.Add(ex.Message);
            }

            // Success only when no error text was collected; in that case the error array is null,
            // not empty.
            return new ResponseHandlerBase.Result(packageTransfers, errors.Count == 0, errors.Count > 0 ? errors.ToArray() : null);
        }

        public ResponseHandlerBase.Result ProcessEauFileError(string fileName, string absenderBn, string empfaengerBn, string error, Mandant mandant)
        {
            return ProcessFileError(
                "eAU",
                EveMeldeDatenVerfahrensKuerzel.EAU,
                fileName,
                absenderBn,
                empfaengerBn,
                error,
                mandant);
        }

        /// <summary>
        /// Only versions 2021 and 2025 are registered; any other year takes the error branch in
        /// ProcessEau.
        /// </summary>
        private static readonly Dictionary<Jahresversion, Func<ISession, Mandant, PayloadInfo, EauVersionHandler>> VersionHandlerFactories = new Dictionary<Jahresversion, Func<ISession, Mandant, PayloadInfo, EauVersionHandler>>
        {
            [new Jahresversion(2021)] = (session, mandant, info) => new Eau2021VersionHandler(session, mandant, info),
            [new Jahresversion(2025)] = (session, mandant, info) => new Eau2025VersionHandler(session, mandant, info),
        };

        #region IResponseHandler

        ResponseHandlerBase.Result IResponseHandler.Process(EveFileInfo file, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            return ProcessEau(file, tenant);
        }

        ResponseHandlerBase.Result IResponseHandler.ProcessError(string fileName, string senderId, string receiverId, string error, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            return ProcessEauFileError(fileName, senderId, receiverId, error, tenant);
        }

        #endregion IResponseHandler
    }
}
