/*
 * Entities and NHibernate by-code mappings for the transmission of a message file and the records
 * around it. These are the transmission, its file with header data, protocol entries, data errors,
 * imported messages waiting to be sent and the social-insurance numbers found in them. A
 * transmission reaches its file, a protocol entry and its receiving office through foreign keys.
 * It owns two inverse, cascaded, naturally sorted sets whose child rows carry DATENSENDUNG_ID, and
 * EveDatenFehler provides the ordering its set relies on. Every table here takes IDs from the
 * shared EVE_ID sequence, and enum properties are stored as their numeric values.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>A transmission of a message file (table EVEDATENSENDUNG).</summary>
    public class EveDatenSendung
    {
        public virtual int EveDatenSendungId { get; set; }
        public virtual EveUebertragungsVerfahren Verfahren { get; set; }
        public virtual EveVersandStatus VersandStatus { get; set; }
        public virtual EveMeldeDaten MeldeDaten { get; set; }
        /// <summary>
        /// CreateProtocolEntry does not set this reference; linking a created entry to the
        /// transmission is a separate assignment to this property.
        /// </summary>
        public virtual EveMessageProtocol ProtocolEntry { get; set; }
        public virtual string StatusMessage { get; set; }
        public virtual Guid OperationId { get; set; }
        public virtual int Abschluss { get; set; }
        public virtual Annahmestelle Annahmestelle { get; set; }
        public virtual string ReceiverMessageId { get; set; }
        /// <summary>
        /// SortedSet orders by EveDatenFehler.CompareTo and treats a result of 0 as the same
        /// element. Two errors with equal DatenSatz, FehlerText and Id, such as two unsaved ones
        /// with Id 0, are therefore kept once.
        /// </summary>
        public virtual ISet<EveDatenFehler> DatenFehler { get; set; } = new SortedSet<EveDatenFehler>();
        /// <summary>
        /// Ordered by the default comparer of EveUebertragung, in the same way as DatenFehler.
        /// </summary>
        public virtual ISet<EveUebertragung> Uebertragungen { get; set; } = new SortedSet<EveUebertragung>();

        /// <summary>
        /// A new, unsaved protocol entry of this transmission: what was done (action), the kind of
        /// message and its receiving office.
        /// </summary>
        public virtual EveMessageProtocol CreateProtocolEntry(string action, string messageType, Annahmestelle annahmestelle, Mandant mandant)
        {
            // Email and file name are copied at this moment, not linked. A null office or a null
            // MeldeDaten leaves DestinationEmail or FileName null, and later changes to either
            // source don't reach the entry. Timestamp is local time, and the entry is neither
            // saved nor stored in ProtocolEntry here.
            return new EveMessageProtocol
            {
                Action = action,
                MessageType = messageType,
                Annahmestelle = annahmestelle,
                DestinationEmail = annahmestelle?.Email,
                FileName = MeldeDaten?.DateiName,
                Mandant = mandant,
                Timestamp = DateTime.Now,
            };
        }
    }

    public class EveDatenSendungMap : ClassMapping<EveDatenSendung>
    {
        public EveDatenSendungMap()
        {
            Table("EVEDATENSENDUNG");
            Id(x => x.EveDatenSendungId, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            // No type is given for enum properties, so NHibernate writes their numbers: Verfahren
            // Online is stored as 7, VersandStatus Neu as 0.
            Property(x => x.Verfahren, m => m.Column("VERFAHREN"));
            Property(x => x.VersandStatus, m => m.Column("VERSANDSTATUS"));
            ManyToOne(x => x.MeldeDaten, m => m.Column("MELDEDATEN_ID"));
            ManyToOne(x => x.ProtocolEntry, m => m.Column("PROTOKOLL_ID"));
            Property(x => x.StatusMessage, m => m.Column("STATUSMESSAGE"));
            Property(x => x.OperationId, m => m.Column("OPERATIONID"));
            Property(x => x.Abschluss, m => m.Column("ABSCHLUSS"));
            ManyToOne(x => x.Annahmestelle, m => m.Column("ANNAHMESTELLE_ID"));
            Property(x => x.ReceiverMessageId, m => m.Column("RECEIVERMESSAGEID"));
            Set(x => x.DatenFehler, m =>
            {
                m.Key(k => k.Column("DATENSENDUNG_ID"));
                // Inverse: NHibernate writes DATENSENDUNG_ID from EveDatenFehler.DatenSendung,
                // which maps the same column, not from this set. An error added here therefore
                // also needs its DatenSendung set to this transmission.
                m.Inverse(true);
                // Cascade.All saves, updates and deletes the errors along with the transmission,
                // so they need no separate Save.
                m.Cascade(Cascade.All);
                // Sort() asks NHibernate for a naturally sorted set ordered by the elements'
                // IComparable, in step with the SortedSet the class starts with.
                m.Sort();
            }, r => r.OneToMany());
            Set(x => x.Uebertragungen, m =>
            {
                m.Key(k => k.Column("DATENSENDUNG_ID"));
                // The same rules hold for the transfers: the key is written from the
                // EveUebertragung side, and they are saved and deleted with the transmission.
                m.Inverse(true);
                m.Cascade(Cascade.All);
                m.Sort();
            }, r => r.OneToMany());
        }
    }

    /// <summary>The message file of a transmission with its header data (table EVEMELDEDATEN).</summary>
    public class EveMeldeDaten
    {
        public virtual int EveMeldeDatenId { get; set; }
        public virtual Mandant Mandant { get; set; }
        /// <summary>
        /// Separate from EveDatenSendung.MeldeDaten, because each direction has its own foreign-key
        /// column (DATENSENDUNG_ID here, MELDEDATEN_ID there), so linking both ways takes two
        /// assignments.
        /// </summary>
        public virtual EveDatenSendung DatenSendung { get; set; }
        public virtual byte[] Daten { get; set; }
        public virtual string DateiName { get; set; }
        public virtual string DateiNummer { get; set; }
        public virtual string AbsenderBN { get; set; }
        public virtual string AbsenderName { get; set; }
        public virtual string EmpfaengerBN { get; set; }
        public virtual string EmpfaengerName { get; set; }
        public virtual DateTime ErstellDatum { get; set; }
        public virtual bool TestMerker { get; set; }
        /// <summary>
        /// Stored as the enum's explicit number, for example DEUEV as 17.
        /// </summary>
        public virtual EveMeldeDatenVerfahrensKuerzel VerfahrensKuerzel { get; set; }
        public virtual int Anzahl { get; set; }
        public virtual string ProduktName { get; set; }
        public virtual string ProduktVersion { get; set; }
    }

    public class EveMeldeDatenMap : ClassMapping<EveMeldeDaten>
    {
        public EveMeldeDatenMap()
        {
            Table("EVEMELDEDATEN");
            Id(x => x.EveMeldeDatenId, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Mandant, m => m.Column("MANDANT_ID"));
            ManyToOne(x => x.DatenSendung, m => m.Column("DATENSENDUNG_ID"));
            // BinaryBlob puts the whole file into a BLOB column, so the file size is not bounded
            // by a binary column length.
            Property(x => x.Daten, m => { m.Column("DATEN"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.DateiName, m => m.Column("DATEINAME"));
            Property(x => x.DateiNummer, m => m.Column("DATEINUMMER"));
            Property(x => x.AbsenderBN, m => m.Column("ABSENDERBN"));
            Property(x => x.AbsenderName, m => m.Column("ABSENDERNAME"));
            Property(x => x.EmpfaengerBN, m => m.Column("EMPFAENGERBN"));
            Property(x => x.EmpfaengerName, m => m.Column("EMPFAENGERNAME"));
            Property(x => x.ErstellDatum, m => m.Column("ERSTELLDATUM"));
            Property(x => x.TestMerker, m => m.Column("TESTMERKER"));
            Property(x => x.VerfahrensKuerzel, m => m.Column("VERFAHRENSKUERZEL"));
            Property(x => x.Anzahl, m => m.Column("ANZAHL"));
            Property(x => x.ProduktName, m => m.Column("PRODUKTNAME"));
            Property(x => x.ProduktVersion, m => m.Column("PRODUKTVERSION"));
        }
    }

    /// <summary>A protocol entry of a transmission or an imported reply (table EVEMESSAGEPROTOCOL).</summary>
    public class EveMessageProtocol
    {
        public virtual int Id { get; set; }
        public virtual Mandant Mandant { get; set; }
        public virtual string Action { get; set; }
        public virtual string MessageType { get; set; }
        public virtual Annahmestelle Annahmestelle { get; set; }
        public virtual string DestinationEmail { get; set; }
        public virtual string EmployeeSocialSecurityNumber { get; set; }
        public virtual string FileName { get; set; }
        public virtual DateTime Timestamp { get; set; }
        public virtual string Response { get; set; }
        public virtual bool IsError { get; set; }
        public virtual bool IsAcknowledged { get; set; }
        public virtual DateTime? AcknowledgeTimestamp { get; set; }
    }

    public class EveMessageProtocolMap : ClassMapping<EveMessageProtocol>
    {
        public EveMessageProtocolMap()
        {
            Table("EVEMESSAGEPROTOCOL");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Mandant, m => m.Column("MANDANT_ID"));
            // Property and column names differ here (Action in ACTIONNAME,
            // EmployeeSocialSecurityNumber in EMPLOYEESSN, Timestamp in ZEITPUNKT), which matters
            // for SQL written by hand.
            Property(x => x.Action, m => m.Column("ACTIONNAME"));
            Property(x => x.MessageType, m => m.Column("MESSAGETYPE"));
            ManyToOne(x => x.Annahmestelle, m => m.Column("ANNAHMESTELLE_ID"));
            Property(x => x.DestinationEmail, m => m.Column("DESTINATIONEMAIL"));
            Property(x => x.EmployeeSocialSecurityNumber, m => m.Column("EMPLOYEESSN"));
            Property(x => x.FileName, m => m.Column("FILENAME"));
            Property(x => x.Timestamp, m => m.Column("ZEITPUNKT"));
            // The response text goes into a CLOB and so has no length limit in the mapping.
            Property(x => x.Response, m => { m.Column("RESPONSE"); m.Type(NHibernate.NHibernateUtil.StringClob); });
            Property(x => x.IsError, m => m.Column("ISERROR"));
            Property(x => x.IsAcknowledged, m => m.Column("ISACKNOWLEDGED"));
            Property(x => x.AcknowledgeTimestamp, m => m.Column("ACKNOWLEDGETIMESTAMP"));
        }
    }

    /// <summary>A data error of a transmission; ordered by record and text (table EVEDATENFEHLER).</summary>
    public class EveDatenFehler : IComparable<EveDatenFehler>, IComparable
    {
        public virtual int Id { get; set; }
        public virtual EveDatenSendung DatenSendung { get; set; }
        public virtual string DatenSatz { get; set; }
        public virtual string FehlerText { get; set; }

        /// <summary>
        /// Orders by DatenSatz, then FehlerText, both by ordinal character codes, then by Id. For
        /// example, errors ("B", "a", Id 9) and ("B", "c", Id 2) tie on DatenSatz, and "a" &lt; "c"
        /// puts the first one ahead although its Id is larger. A null DatenSatz sorts before any
        /// text, and any error sorts after a null other.
        /// </summary>
        public virtual int CompareTo(EveDatenFehler other)
        {
            if (ReferenceEquals(this, other)) return 0;
            if (other is null) return 1;
            var result = string.CompareOrdinal(DatenSatz, other.DatenSatz);
            if (result == 0) result = string.CompareOrdinal(FehlerText, other.FehlerText);
            // Id only breaks ties between errors with equal record and text, so saved errors with
            // the same content stay distinct in a sorted set.
            return result != 0 ? result : Id.CompareTo(other.Id);
        }

        /// <summary>
        /// The as cast turns any object that isn't an EveDatenFehler into null, so such objects
        /// compare as null and this returns 1.
        /// </summary>
        public virtual int CompareTo(object obj) => CompareTo(obj as EveDatenFehler);
    }

    public class EveDatenFehlerMap : ClassMapping<EveDatenFehler>
    {
        public EveDatenFehlerMap()
        {
            Table("EVEDATENFEHLER");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.DatenSendung, m => m.Column("DATENSENDUNG_ID"));
            Property(x => x.DatenSatz, m => m.Column("DATENSATZ"));
            // Mapped with length 4000, unlike the CLOB columns used for longer texts elsewhere in
            // this file.
            Property(x => x.FehlerText, m => { m.Column("FEHLERTEXT"); m.Length(4000); });
        }
    }

    /// <summary>A prepared message handed over by the payroll for sending (table EVEIMPORT).</summary>
    public class EveImport
    {
        public virtual int Id { get; set; }
        public virtual Mandant Mandant { get; set; }
        /// <summary>
        /// A new import starts at Created, the enum's 0 value, and stays there until it is set to
        /// Done or Error.
        /// </summary>
        public virtual EveImportStatus Status { get; set; }
        public virtual EveMeldeDatenVerfahrensKuerzel Method { get; set; }
        public virtual byte[] Data { get; set; }
        public virtual string FileName { get; set; }
        public virtual DateTime Created { get; set; }
        public virtual DateTime? Modified { get; set; }
        public virtual string ErrorMessage { get; set; }
        public virtual string DetailedErrorMessage { get; set; }
    }

    public class EveImportMap : ClassMapping<EveImport>
    {
        public EveImportMap()
        {
            Table("EVEIMPORT");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Mandant, m => m.Column("MANDANT_ID"));
            Property(x => x.Status, m => m.Column("STATUS"));
            Property(x => x.Method, m => m.Column("METHOD"));
            Property(x => x.Data, m => { m.Column("DATA"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.FileName, m => m.Column("FILENAME"));
            Property(x => x.Created, m => m.Column("CREATED"));
            Property(x => x.Modified, m => m.Column("MODIFIED"));
            // The short message is limited to 4000 characters, while the detailed one below is a
            // CLOB with no length limit.
            Property(x => x.ErrorMessage, m => { m.Column("ERRORMESSAGE"); m.Length(4000); });
            Property(x => x.DetailedErrorMessage, m => { m.Column("DETAILEDERRORMESSAGE"); m.Type(NHibernate.NHibernateUtil.StringClob); });
        }
    }

    /// <summary>A social-insurance number taken from a message or reply (table EVESVNR).</summary>
    public class EveSvnr
    {
        public virtual int Id { get; set; }
        public virtual string Versicherungsnummer { get; set; }
        /// <summary>
        /// Stored as its number, for example Server as 3.
        /// </summary>
        public virtual DatenHerkunft DatenHerkunft { get; set; }
        public virtual EveDatenSendung DatenSendung { get; set; }
        public virtual string Dateiname { get; set; }
    }

    public class EveSvnrMap : ClassMapping<EveSvnr>
    {
        public EveSvnrMap()
        {
            Table("EVESVNR");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            Property(x => x.Versicherungsnummer, m => m.Column("VERSICHERUNGSNUMMER"));
            Property(x => x.DatenHerkunft, m => m.Column("DATENHERKUNFT"));
            ManyToOne(x => x.DatenSendung, m => m.Column("DATENSENDUNG_ID"));
            Property(x => x.Dateiname, m => m.Column("DATEINAME"));
        }
    }
}
