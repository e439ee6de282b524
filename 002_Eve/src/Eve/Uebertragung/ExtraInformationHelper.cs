/*
 * Records the eXTra history of one transmission as EveExtraInformation rows, one per step. Every
 * write goes through Info, which takes the step's newest row or creates and saves one, then sets
 * the response ID and/or time stamp and saves or updates it. The SetStatus overloads for eXTra 1.3
 * and 1.4 gather the report flags of the transport and of the package or message, store the
 * response ID, and return whether no flag weighs as an error. The FillValues overloads store time
 * stamps and response IDs without judging flags. All changes go to the given session; nothing here
 * flushes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtraStandard;
using ExtraStandard.Extra13;
using ExtraStandard.Extra14;
using NHibernate;
using Quanedex.Entities;
using X13 = ExtraStandard.Extra13;
using X14 = ExtraStandard.Extra14;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Keeps, per transmission and eXTra step, the server's response ID and the time of the
    /// exchange: one EveExtraInformation row per step. SetStatus records the server's answer for a
    /// step and tells whether it was free of errors; the FillValues methods then take over details.
    /// </summary>
    public class ExtraInformationHelper
    {
        private readonly ISession _session;
        private readonly EveDatenSendung _transmission;

        public ExtraInformationHelper(ISession session, EveDatenSendung transmission)
        {
            _session = session;
            _transmission = transmission;
        }

        public IEnumerable<EveExtraInformation> GetInformationsForStep(EveExtraInformationStep step)
        {
            // Returns every row of the step; there may be several, but Info writes only to the
            // newest.
            return _session.Query<EveExtraInformation>()
                .Where(x => x.DatenSendung == _transmission && x.Step == step)
                .ToList();
        }

        private EveExtraInformation Info(EveExtraInformationStep step)
        {
            // The highest Id wins. If no row exists, a new one is saved at once, so the step gets
            // a row even before any value is set.
            var info = GetInformationsForStep(step).OrderByDescending(x => x.Id).FirstOrDefault();
            if (info == null)
            {
                info = new EveExtraInformation { DatenSendung = _transmission, Step = step };
                _session.Save(info);
            }
            return info;
        }

        /// <summary>Records the server's answer to a step; true when it carries no error.</summary>
        private bool Record(EveExtraInformationStep step, string responseId, IEnumerable<ExtraFlag> flags)
        {
            var info = Info(step);
            info.SendMessageTransferResponseId = responseId;
            // Local time of recording; it overwrites any stamp set before on this row by Sent or
            // Created.
            info.SendTimestamp = DateTime.Now;
            _session.SaveOrUpdate(info);
            // True for an empty flag list and false if any flag weighs as an error. The ID and
            // time are saved in both cases.
            return !flags.Any(x => x.Weight.IsError());
        }

        private void Created(DateTime timestamp)
        {
            var info = Info(EveExtraInformationStep.MessageCreated);
            info.SendTimestamp = timestamp;
            _session.SaveOrUpdate(info);
        }

        /// <summary>The answer to the delivery: later data requests ask for replies after it.</summary>
        private void Answered(string responseId)
        {
            // Writes the same MessageCreated row that Created stamps, so the delivery's time and
            // the server's answer share one row.
            var info = Info(EveExtraInformationStep.MessageCreated);
            info.SendMessageTransferResponseId = responseId;
            _session.SaveOrUpdate(info);
        }

        private void Sent(EveExtraInformationStep step, DateTime timestamp)
        {
            var info = Info(step);
            info.SendTimestamp = timestamp;
            _session.SaveOrUpdate(info);
        }

        private static IEnumerable<ExtraFlag> Flags(X14.TransportResponseType response) =>
            response.GetReportFlags().Select(x => x.AsExtraFlag());

        // eXTra 1.4

        public bool SetStatus(EveExtraInformationStep step, X14.TransportResponseType response)
        {
            return Record(step, response.TransportHeader?.ResponseDetails?.ResponseID?.Value, Flags(response));
        }

        public bool SetStatus(EveExtraInformationStep step, X14.TransportResponseType response, X14.PackageResponseType package)
        {
            // The ID is read null-safely but the package flags are not, so a package without a
            // header throws here. Transport flags come first, then package flags.
            return Record(step, package.PackageHeader?.ResponseDetails?.ResponseID?.Value,
                Flags(response).Concat(package.PackageHeader.GetFlags().Select(x => x.AsExtraFlag())));
        }

        /// <summary>Only a package of this transmission's message counts.</summary>
        public bool SetStatus(EveExtraInformationStep step, X14.TransportResponseType response, X14.PackageResponseType package, ExtraMessageId messageId)
        {
            // A null ID, or the ID of another message, returns false and writes nothing. IDs that
            // differ only in case still match.
            return messageId != null && messageId.Equals(_transmission.GetExtraMessageId()) && SetStatus(step, response, package);
        }

        public void FillValuesForDataSupply(X14.TransportRequestType request, X14.PackageRequestType package)
        {
            Created(package.PackageHeader.RequestDetails.TimeStamp);
        }

        public void FillValuesForDataSupply(X14.TransportResponseType response)
        {
            Answered(response.TransportHeader?.ResponseDetails?.ResponseID?.Value);
        }

        public void FillValuesForDataRequest(X14.TransportResponseType response, X14.PackageResponseType package)
        {
            // The flags are empty, so the result would always be true and is discarded; only the
            // ID and the time are stored.
            Record(EveExtraInformationStep.QueryResponseInformation, package.PackageHeader?.ResponseDetails?.ResponseID?.Value, Enumerable.Empty<ExtraFlag>());
        }

        public void FillValuesForAcknowledge(X14.TransportRequestType request)
        {
            // Stores the request's own time stamp; FillValuesForAcknowledge(response) later
            // replaces it on the same row with the current time.
            Sent(EveExtraInformationStep.AckInformation, request.TransportHeader.RequestDetails.TimeStamp);
        }

        public void FillValuesForAcknowledge(X14.TransportResponseType response)
        {
            Record(EveExtraInformationStep.AckInformation, response.TransportHeader?.ResponseDetails?.ResponseID?.Value, Enumerable.Empty<ExtraFlag>());
        }

        // eXTra 1.3

        public bool SetStatus(EveExtraInformationStep step, X13.TransportResponseType response, Extra13.ExtraResponseMessage message)
        {
            // Transport flags come from the 1.3 transport header and are followed by the message's
            // flags. The message's response ID is stored, not the transport's.
            var flags = response.TransportHeader.GetReportFlags().Select(x => x.AsExtraFlag()).Concat(message.Flags);
            return Record(step, message.ResponseId, flags);
        }

        public void FillValuesForDataSupply(X13.TransportRequestType request)
        {
            Created(request.TransportHeader.RequestDetails.TimeStamp);
        }

        public void FillValuesForDataSupply(X13.TransportRequestType request, X13.MessageRequestType message)
        {
            Created(message.MessageHeader.RequestDetails.TimeStamp);
        }

        public void FillValuesForDataSupply(X13.TransportResponseType response)
        {
            Answered(response.TransportHeader?.ResponseDetails?.ResponseID?.Value);
        }

        public void FillValuesForDataRequest(X13.TransportRequestType request)
        {
            // Only the time of the Requested step is stored here.
            Sent(EveExtraInformationStep.Requested, request.TransportHeader.RequestDetails.TimeStamp);
        }
    }
}
