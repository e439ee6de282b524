/*
 * Defines the stored records of exchanges with a communication server, together with their
 * NHibernate by-code mappings. An abstract base class holds the fields that every exchange has.
 * The reply and acknowledgement classes each get their own table, and both mapping constructors
 * copy the base columns in through the shared MapBase helper instead of using an inheritance
 * mapping. Replies and acknowledgements are linked many-to-many through the join table
 * EVESERVERFEEDBACKACK, and only the acknowledgement side writes its rows. Every id comes from the
 * sequence EVE_ID.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>A request to a communication server with its reply.</summary>
    public abstract class EveServerCommunication
    {
        /// <summary>
        /// MapBase generates this from the sequence EVE_ID, so ids stay unique across both tables
        /// that use this class.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual string RequestId { get; set; }
        public virtual string ResponseId { get; set; }
        public virtual string RequestBlobId { get; set; }
        public virtual string ResponseBlobId { get; set; }
        public virtual bool Success { get; set; }
        public virtual string ErrorMessage { get; set; }
        public virtual DateTime Timestamp { get; set; }
    }

    /// <summary>A reply fetched from a server that may have to be acknowledged (table EVESERVERFEEDBACK).</summary>
    public class EveServerFeedback : EveServerCommunication
    {
        public virtual Mandant Mandant { get; set; }
        public virtual string QueryBlobId { get; set; }
        public virtual EveMeldeDatenVerfahrensKuerzel MessageType { get; set; }
        public virtual EveUebertragungsVerfahren TransferMethod { get; set; }
        public virtual string TrackingId { get; set; }
        public virtual bool IsAckRequired { get; set; }
        /// <summary>
        /// Starts as an empty set so a new reply never has a null collection. This side is mapped
        /// inverse, so adding an acknowledgement only here writes no join row.
        /// </summary>
        public virtual ISet<EveServerAcknowledgement> Acknowledgements { get; set; } = new HashSet<EveServerAcknowledgement>();
    }

    /// <summary>An acknowledgement sent for fetched replies (table EVESERVERACKNOWLEDGEMENT).</summary>
    public class EveServerAcknowledgement : EveServerCommunication
    {
        public virtual string AcknowledgeBlobId { get; set; }
        /// <summary>
        /// This is the owning side of the link. An acknowledgement that lists a reply here gets a
        /// row in EVESERVERFEEDBACKACK when the session flushes.
        /// </summary>
        public virtual ISet<EveServerFeedback> Feedbacks { get; set; } = new HashSet<EveServerFeedback>();
    }

    internal static class EveServerCommunicationMapping
    {
        /// <summary>
        /// Each subclass map must call this from its constructor. It maps the id and the base
        /// properties to the same column names in whatever table that map chose.
        /// </summary>
        internal static void MapBase<T>(ClassMapping<T> map) where T : EveServerCommunication
        {
            map.Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            map.Property(x => x.RequestId, m => m.Column("REQUESTID"));
            map.Property(x => x.ResponseId, m => m.Column("RESPONSEID"));
            map.Property(x => x.RequestBlobId, m => m.Column("REQUESTBLOBID"));
            map.Property(x => x.ResponseBlobId, m => m.Column("RESPONSEBLOBID"));
            map.Property(x => x.Success, m => m.Column("SUCCESS"));
            // Length 4000 sets the declared column and parameter size for the error text.
            map.Property(x => x.ErrorMessage, m => { m.Column("ERRORMESSAGE"); m.Length(4000); });
            map.Property(x => x.Timestamp, m => m.Column("ZEITPUNKT"));
        }
    }

    public class EveServerFeedbackMap : ClassMapping<EveServerFeedback>
    {
        public EveServerFeedbackMap()
        {
            Table("EVESERVERFEEDBACK");
            EveServerCommunicationMapping.MapBase(this);
            ManyToOne(x => x.Mandant, m => m.Column("MANDANT_ID"));
            Property(x => x.QueryBlobId, m => m.Column("QUERYBLOBID"));
            Property(x => x.MessageType, m => m.Column("MESSAGETYPE"));
            Property(x => x.TransferMethod, m => m.Column("TRANSFERMETHOD"));
            Property(x => x.TrackingId, m => m.Column("TRACKINGID"));
            Property(x => x.IsAckRequired, m => m.Column("ISACKREQUIRED"));
            Set(x => x.Acknowledgements, m =>
            {
                m.Table("EVESERVERFEEDBACKACK");
                m.Key(k => k.Column("FEEDBACK_ID"));
                // Inverse stops NHibernate from writing the join table from this side, so each
                // link is inserted once, by the acknowledgement map.
                m.Inverse(true);
            }, r => r.ManyToMany(x => x.Column("ACKNOWLEDGEMENT_ID")));
        }
    }

    public class EveServerAcknowledgementMap : ClassMapping<EveServerAcknowledgement>
    {
        public EveServerAcknowledgementMap()
        {
            Table("EVESERVERACKNOWLEDGEMENT");
            EveServerCommunicationMapping.MapBase(this);
            Property(x => x.AcknowledgeBlobId, m => m.Column("ACKNOWLEDGEBLOBID"));
            Set(x => x.Feedbacks, m =>
            {
                m.Table("EVESERVERFEEDBACKACK");
                // Uses the same join table as the reply map with the key and element columns
                // swapped, so both sets read one relation.
                m.Key(k => k.Column("ACKNOWLEDGEMENT_ID"));
            }, r => r.ManyToMany(x => x.Column("FEEDBACK_ID")));
        }
    }
}
