using System;
using System.Collections.Generic;
using ExtraStandard;
using Quanedex.Entities;

namespace Eve.Uebertragung
{
    /// <summary>
    /// What handling one fetched reply gave: the receipts it asks for, the flags the server set, the
    /// reply's id and the transmissions it concerns.
    /// </summary>
    public class ExtraQueryProcessingResult
    {
        public IReadOnlyCollection<EveServerFeedback> AckRequests { get; set; } = Array.Empty<EveServerFeedback>();

        public List<ExtraFlag> Flags { get; set; } = new List<ExtraFlag>();

        public string ResponseId { get; set; }

        public IReadOnlyCollection<EveDatenSendung> Transfers { get; set; } = Array.Empty<EveDatenSendung>();
    }
}
