/*
 * Keeps responses for procedures without further processing by storing each file unchanged as an
 * EvePending row, tagged with the procedure code given to the constructor. Process reports success
 * with no transfers and no errors; file errors go to the base class's ProcessFileError under the
 * same code.
 */
using System.Collections.Generic;
using Quanedex.Entities;
using Eve.MeldeDaten;
using NHibernate;
using System;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Handler von bislang ungesupporteten Antworten wie Syv, SUKV, SUVL.
    /// </summary>
    public class EvePendingResponseHandler : ResponseHandlerBase, IResponseHandler
    {
        private readonly EveMeldeDatenVerfahrensKuerzel _verfahrensKuerzel;

        public EvePendingResponseHandler(ISession session, EveMeldeDatenVerfahrensKuerzel verfahrensKuerzel)
            : base(session)
        {
            _verfahrensKuerzel = verfahrensKuerzel;
        }

        public Result Process(EveFileInfo response, Mandant mandant, IReadOnlyCollection<EveDatenSendung> packageTransfers)
        {
            var pending = new EvePending
            {
                Mandant = Session.Load<Mandant>(mandant.Id),
                Verfahren = _verfahrensKuerzel.ToString(),
                EmpfangDatum = DateTime.Now,
                Dateiname = response.Dateiname.OriginalName,
                Daten = response.Data
            };

            Session.Save(pending);

            // Success with empty arrays rather than null, unlike the eAU handler's null error
            // array.
            return new ResponseHandlerBase.Result(Array.Empty<EveDatenSendung>(), true, Array.Empty<string>());
        }

        public Result ProcessFileError(string fileName, string absenderBn, string empfaengerBn, string error, Mandant mandant)
        {
            // The procedure code serves both as the text name and as the enum value for the base
            // method.
            return ProcessFileError(
                _verfahrensKuerzel.ToString(),
                _verfahrensKuerzel,
                fileName,
                absenderBn,
                empfaengerBn,
                error,
                mandant);
        }

        #region IResponseHandler

        ResponseHandlerBase.Result IResponseHandler.ProcessError(string fileName, string senderId, string receiverId, string error, Mandant tenant, System.Collections.Generic.IReadOnlyCollection<Quanedex.Entities.EveDatenSendung> packageTransfers)
        {
            // Forwards to ProcessFileError above with the sender and receiver IDs as company
            // numbers.
            return ProcessFileError(fileName, senderId, receiverId, error, tenant);
        }

        #endregion IResponseHandler
    }
}
