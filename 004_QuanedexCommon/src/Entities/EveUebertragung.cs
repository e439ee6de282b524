/*
 * Holds the records that follow a transmission (EveDatenSendung) through its transfer: the single
 * steps, per-step data, links to fetched replies, and received replies kept for the payroll. Each
 * class has a by-code mapping to its own table and takes its id from the shared sequence EVE_ID.
 * Steps implement both comparison interfaces, so a collection of them sorts by time.
 */
using System;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>One step of transferring a transmission; Daten1/Daten2 name the stored request and reply (table EVEUEBERTRAGUNG).</summary>
    public class EveUebertragung : IComparable<EveUebertragung>, IComparable
    {
        public virtual int Id { get; set; }
        public virtual EveDatenSendung DatenSendung { get; set; }
        public virtual DateTime Timestamp { get; set; }
        public virtual string Daten1 { get; set; }
        public virtual string Daten2 { get; set; }
        public virtual bool Erfolg { get; set; }
        public virtual EveUebertragungsArt Art { get; set; }
        /// <summary>
        /// A flag kept apart from Erfolg, in the column SCHRITTABGESCHLOSSEN.
        /// </summary>
        public virtual bool UebertragungsSchrittAbgeschlossen { get; set; }

        /// <summary>Ordered by time, then by id.</summary>
        public virtual int CompareTo(EveUebertragung other)
        {
            // An instance equals itself. Any instance sorts after null, which is why a null other
            // returns 1.
            if (ReferenceEquals(this, other)) return 0;
            if (other is null) return 1;
            // Time decides first. Two steps with the same Timestamp fall back to Id: Ids 5 and 7
            // give a negative result, so 5 sorts first.
            var result = Timestamp.CompareTo(other.Timestamp);
            if (result == 0) result = Id.CompareTo(other.Id);
            // If time and Id both tie, as for two unsaved steps with Id 0 made in the same tick,
            // the identity hash orders them. Distinct objects then rarely compare as equal, but
            // that order is arbitrary and differs between runs.
            return result != 0 ? result : RuntimeHelpersHash(this).CompareTo(RuntimeHelpersHash(other));
        }

        /// <summary>
        /// An argument that is not an EveUebertragung becomes null, so it compares as smaller and
        /// the call returns 1.
        /// </summary>
        public virtual int CompareTo(object obj) => CompareTo(obj as EveUebertragung);

        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any GetHashCode override and returns a hash tied to
        /// the object's identity.
        /// </summary>
        private static int RuntimeHelpersHash(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }

    public class EveUebertragungMap : ClassMapping<EveUebertragung>
    {
        public EveUebertragungMap()
        {
            Table("EVEUEBERTRAGUNG");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.DatenSendung, m => m.Column("DATENSENDUNG_ID"));
            Property(x => x.Timestamp, m => m.Column("ZEITPUNKT"));
            Property(x => x.Daten1, m => m.Column("DATEN1"));
            Property(x => x.Daten2, m => m.Column("DATEN2"));
            Property(x => x.Erfolg, m => m.Column("ERFOLG"));
            Property(x => x.Art, m => m.Column("ART"));
            Property(x => x.UebertragungsSchrittAbgeschlossen, m => m.Column("SCHRITTABGESCHLOSSEN"));
        }
    }

    /// <summary>eXTra bookkeeping of a transmission per step (table EVEEXTRAINFORMATION).</summary>
    public class EveExtraInformation
    {
        public virtual int Id { get; set; }
        public virtual EveDatenSendung DatenSendung { get; set; }
        public virtual EveExtraInformationStep Step { get; set; }
        public virtual string SendMessageTransferResponseId { get; set; }
        /// <summary>
        /// Nullable column; a null means no send time was stored.
        /// </summary>
        public virtual DateTime? SendTimestamp { get; set; }
    }

    public class EveExtraInformationMap : ClassMapping<EveExtraInformation>
    {
        public EveExtraInformationMap()
        {
            Table("EVEEXTRAINFORMATION");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.DatenSendung, m => m.Column("DATENSENDUNG_ID"));
            Property(x => x.Step, m => m.Column("STEP"));
            Property(x => x.SendMessageTransferResponseId, m => m.Column("SENDRESPONSEID"));
            Property(x => x.SendTimestamp, m => m.Column("SENDTIMESTAMP"));
        }
    }

    /// <summary>Links a fetched reply to the transmission it answers (table EVEDATENSENDUNGERGSV).</summary>
    public class EveDatenSendungErgSv
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// Points at a row of EVESERVERFEEDBACK. Both sides are plain many-to-one, so several links
        /// may name the same reply or the same transmission.
        /// </summary>
        public virtual EveServerFeedback Feedback { get; set; }
        public virtual EveDatenSendung DatenSendung { get; set; }
    }

    public class EveDatenSendungErgSvMap : ClassMapping<EveDatenSendungErgSv>
    {
        public EveDatenSendungErgSvMap()
        {
            Table("EVEDATENSENDUNGERGSV");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Feedback, m => m.Column("FEEDBACK_ID"));
            ManyToOne(x => x.DatenSendung, m => m.Column("DATENSENDUNG_ID"));
        }
    }

    /// <summary>A received reply kept for the payroll to pick up (table EVEPENDING).</summary>
    public class EvePending
    {
        public virtual int Id { get; set; }
        public virtual Mandant Mandant { get; set; }
        public virtual string Verfahren { get; set; }
        public virtual DateTime EmpfangDatum { get; set; }
        public virtual string Dateiname { get; set; }
        /// <summary>
        /// Raw bytes of the received reply, mapped as a BLOB below.
        /// </summary>
        public virtual byte[] Daten { get; set; }
    }

    public class EvePendingMap : ClassMapping<EvePending>
    {
        public EvePendingMap()
        {
            Table("EVEPENDING");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Mandant, m => m.Column("MANDANT_ID"));
            Property(x => x.Verfahren, m => m.Column("VERFAHREN"));
            Property(x => x.EmpfangDatum, m => m.Column("EMPFANGDATUM"));
            Property(x => x.Dateiname, m => m.Column("DATEINAME"));
            // BinaryBlob makes NHibernate bind the bytes as a BLOB instead of a sized binary
            // column.
            Property(x => x.Daten, m => { m.Column("DATEN"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
        }
    }
}
