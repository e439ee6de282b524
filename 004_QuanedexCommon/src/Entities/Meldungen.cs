/*
 * Maps the payroll's reporting records: A1 applications, DaBPV requests, replies and child counts,
 * DEÜV and euBP messages, euBP corrections and audit results. MeldungA1, DabpvAnfrage,
 * DeuevMeldung and EuBPMeldung use assigned ids that the caller must set; the other four take
 * theirs from the sequence EVE_ID. Binary content is mapped as BLOB and long text as CLOB. Links
 * run one way as many-to-one columns: child counts point at their DaBPV reply, and a correction
 * points at its euBP message, the original DEÜV message, the person and the company.
 */
using System;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Quanedex.Entities.Enums;

namespace Quanedex.Entities
{
    /// <summary>An A1 application of the payroll with the reply's certificate (table MELDUNGA1). IDs are assigned by the payroll.</summary>
    public class MeldungA1
    {
        public virtual int Id { get; set; }
        public virtual int Status { get; set; }
        /// <summary>
        /// Nullable, unlike Status, which is a plain int with no enum behind it.
        /// </summary>
        public virtual DateTime? Statusdatum { get; set; }
        /// <summary>
        /// Data and both PDF fields are mapped as BLOBs below, and a null array is stored as NULL.
        /// </summary>
        public virtual byte[] Data { get; set; }
        public virtual byte[] PDFDatei_1 { get; set; }
        public virtual byte[] PDFDatei_2 { get; set; }
        /// <summary>
        /// Mapped as a CLOB, so the text is not held to a varchar length.
        /// </summary>
        public virtual string Message { get; set; }
    }

    public class MeldungA1Map : ClassMapping<MeldungA1>
    {
        public MeldungA1Map()
        {
            Table("MELDUNGA1");
            // Assigned id: set it before saving, because NHibernate generates none.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            Property(x => x.Status, m => m.Column("STATUS"));
            Property(x => x.Statusdatum, m => m.Column("STATUSDATUM"));
            Property(x => x.Data, m => { m.Column("DATA"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.PDFDatei_1, m => { m.Column("PDFDATEI_1"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.PDFDatei_2, m => { m.Column("PDFDATEI_2"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.Message, m => { m.Column("MESSAGE"); m.Type(NHibernate.NHibernateUtil.StringClob); });
        }
    }

    /// <summary>A DaBPV request of a company (table DABPVANFRAGE).</summary>
    public class DabpvAnfrage
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// A plain string column, not a mapped link to any reply.
        /// </summary>
        public virtual string MessageId { get; set; }
        public virtual Firma Firma { get; set; }
    }

    public class DabpvAnfrageMap : ClassMapping<DabpvAnfrage>
    {
        public DabpvAnfrageMap()
        {
            Table("DABPVANFRAGE");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            Property(x => x.MessageId, m => m.Column("MESSAGEID"));
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
        }
    }

    /// <summary>A DaBPV reply or notice of termination (table DABPVMELDUNG).</summary>
    public class DabpvMeldung
    {
        public virtual int Id { get; set; }
        public virtual string MessageId { get; set; }
        /// <summary>
        /// A plain string, not a mapped association. Any match with DabpvAnfrage.MessageId has to
        /// be made by comparing values.
        /// </summary>
        public virtual string MessageIdRef { get; set; }
        /// <summary>
        /// Typ and Verarbeitung are plain ints, and no enum limits their values here.
        /// </summary>
        public virtual int Typ { get; set; }
        public virtual DateTime? DatumAnfrage { get; set; }
        public virtual DateTime? DatumAntwort { get; set; }
        /// <summary>
        /// DatumAnfrage, DatumAntwort and ElterneigenschaftAb are nullable. EmpfangenAm is not, so
        /// if it is never set it holds DateTime.MinValue.
        /// </summary>
        public virtual DateTime? ElterneigenschaftAb { get; set; }
        public virtual string Kundennummer { get; set; }
        public virtual string Absn { get; set; }
        public virtual string Bbnr { get; set; }
        public virtual string Bbnras { get; set; }
        public virtual string Ordnungsbegriff { get; set; }
        public virtual string Idnr { get; set; }
        public virtual bool Test { get; set; }
        public virtual DateTime EmpfangenAm { get; set; }
        public virtual int Verarbeitung { get; set; }
        public virtual Firma Firma { get; set; }
    }

    public class DabpvMeldungMap : ClassMapping<DabpvMeldung>
    {
        public DabpvMeldungMap()
        {
            Table("DABPVMELDUNG");
            // Generated from the sequence EVE_ID, unlike DabpvAnfrage, whose id is assigned.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            Property(x => x.MessageId, m => m.Column("MESSAGEID"));
            Property(x => x.MessageIdRef, m => m.Column("MESSAGEIDREF"));
            Property(x => x.Typ, m => m.Column("TYP"));
            Property(x => x.DatumAnfrage, m => m.Column("DATUMANFRAGE"));
            Property(x => x.DatumAntwort, m => m.Column("DATUMANTWORT"));
            Property(x => x.ElterneigenschaftAb, m => m.Column("ELTERNEIGENSCHAFTAB"));
            Property(x => x.Kundennummer, m => m.Column("KUNDENNUMMER"));
            Property(x => x.Absn, m => m.Column("ABSN"));
            Property(x => x.Bbnr, m => m.Column("BBNR"));
            Property(x => x.Bbnras, m => m.Column("BBNRAS"));
            Property(x => x.Ordnungsbegriff, m => m.Column("ORDNUNGSBEGRIFF"));
            Property(x => x.Idnr, m => m.Column("IDNR"));
            Property(x => x.Test, m => m.Column("TEST"));
            Property(x => x.EmpfangenAm, m => m.Column("EMPFANGENAM"));
            Property(x => x.Verarbeitung, m => m.Column("VERARBEITUNG"));
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
        }
    }

    /// <summary>The number of children from a date in a DaBPV reply (table DABPVMELDUNGKINDER).</summary>
    public class DabpvMeldungKinder
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// Only this side is mapped. DabpvMeldung has no collection of its child counts, so they
        /// are found by querying on this reference.
        /// </summary>
        public virtual DabpvMeldung DabpvMeldung { get; set; }
        public virtual DateTime? AbDatum { get; set; }
        /// <summary>
        /// AbDatum and Anzahl are both nullable, so a row can carry a date without a count, or a
        /// count without a date.
        /// </summary>
        public virtual int? Anzahl { get; set; }
    }

    public class DabpvMeldungKinderMap : ClassMapping<DabpvMeldungKinder>
    {
        public DabpvMeldungKinderMap()
        {
            Table("DABPVMELDUNGKINDER");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.DabpvMeldung, m => m.Column("DABPVMELDUNG_ID"));
            Property(x => x.AbDatum, m => m.Column("ABDATUM"));
            Property(x => x.Anzahl, m => m.Column("ANZAHL"));
        }
    }

    /// <summary>A DEÜV message of the payroll (table DEUEVMELDUNG). IDs are assigned by the payroll.</summary>
    public class DeuevMeldung
    {
        /// <summary>
        /// Only the id is mapped. EuBPMeldungskorrektur.Originalmeldung refers to these rows
        /// through it.
        /// </summary>
        public virtual int Id { get; set; }
    }

    public class DeuevMeldungMap : ClassMapping<DeuevMeldung>
    {
        public DeuevMeldungMap()
        {
            Table("DEUEVMELDUNG");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
        }
    }

    /// <summary>A euBP message of the payroll with the status the server reported (table EUBPMELDUNG).</summary>
    public class EuBPMeldung
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// A nullable enum: null means no status was stored, which is different from the enum's
        /// zero value.
        /// </summary>
        public virtual DeuevMessageStatus? Status { get; set; }
        public virtual DateTime? StatusDatum { get; set; }
        public virtual string StatusText { get; set; }
    }

    public class EuBPMeldungMap : ClassMapping<EuBPMeldung>
    {
        public EuBPMeldungMap()
        {
            Table("EUBPMELDUNG");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            Property(x => x.Status, m => m.Column("STATUS"));
            Property(x => x.StatusDatum, m => m.Column("STATUSDATUM"));
            // Length 4000 sets the declared size of the status text column.
            Property(x => x.StatusText, m => { m.Column("STATUSTEXT"); m.Length(4000); });
        }
    }

    /// <summary>A correction of a person's contributions reported by the euBP audit (table EUBPMELDUNGSKORREKTUR).</summary>
    public class EuBPMeldungskorrektur
    {
        public virtual int Id { get; set; }
        public virtual Person Person { get; set; }
        public virtual Firma Firma { get; set; }
        public virtual string Personalnummer { get; set; }
        public virtual string Versicherungsnummer { get; set; }
        public virtual string Betriebsnummer { get; set; }
        /// <summary>
        /// The four Beitragsgr fields are free strings, one per column, and no format is checked
        /// here.
        /// </summary>
        public virtual string BeitragsgrAV { get; set; }
        public virtual string BeitragsgrKV { get; set; }
        public virtual string BeitragsgrPV { get; set; }
        public virtual string BeitragsgrRV { get; set; }
        public virtual DateTime? DatumErstellung { get; set; }
        /// <summary>
        /// A non-nullable double, while the pension difference below it is a nullable decimal, so
        /// keep the two types apart when computing with them.
        /// </summary>
        public virtual double EntgeltdifferenzGsv { get; set; }
        public virtual decimal? EntgeltdifferenzRentenberechnung { get; set; }
        public virtual string KrankenkasseBetriebsnummer { get; set; }
        public virtual DateTime? NachberechnungBeginn { get; set; }
        public virtual DateTime? NachberechnungEnde { get; set; }
        public virtual EuBPMeldung EuBPMeldung { get; set; }
        /// <summary>
        /// Stored in DEUEVMELDUNG_ID, not in a column named after the property.
        /// </summary>
        public virtual DeuevMeldung Originalmeldung { get; set; }
    }

    public class EuBPMeldungskorrekturMap : ClassMapping<EuBPMeldungskorrektur>
    {
        public EuBPMeldungskorrekturMap()
        {
            Table("EUBPMELDUNGSKORREKTUR");
            // The id comes from EVE_ID. No cascade is set on the references below, so the euBP
            // message, DEÜV message, person and company must be saved before this row is flushed.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Person, m => m.Column("PERSON_ID"));
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
            Property(x => x.Personalnummer, m => m.Column("PERSONALNUMMER"));
            Property(x => x.Versicherungsnummer, m => m.Column("VERSICHERUNGSNUMMER"));
            Property(x => x.Betriebsnummer, m => m.Column("BETRIEBSNUMMER"));
            Property(x => x.BeitragsgrAV, m => m.Column("BEITRAGSGRAV"));
            Property(x => x.BeitragsgrKV, m => m.Column("BEITRAGSGRKV"));
            Property(x => x.BeitragsgrPV, m => m.Column("BEITRAGSGRPV"));
            Property(x => x.BeitragsgrRV, m => m.Column("BEITRAGSGRRV"));
            Property(x => x.DatumErstellung, m => m.Column("DATUMERSTELLUNG"));
            Property(x => x.EntgeltdifferenzGsv, m => m.Column("ENTGELTDIFFERENZGSV"));
            // The column name is shortened to ENTGELTDIFFERENZRENTE.
            Property(x => x.EntgeltdifferenzRentenberechnung, m => m.Column("ENTGELTDIFFERENZRENTE"));
            Property(x => x.KrankenkasseBetriebsnummer, m => m.Column("KRANKENKASSEBETRIEBSNUMMER"));
            Property(x => x.NachberechnungBeginn, m => m.Column("NACHBERECHNUNGBEGINN"));
            Property(x => x.NachberechnungEnde, m => m.Column("NACHBERECHNUNGENDE"));
            ManyToOne(x => x.EuBPMeldung, m => m.Column("EUBPMELDUNG_ID"));
            ManyToOne(x => x.Originalmeldung, m => m.Column("DEUEVMELDUNG_ID"));
        }
    }

    /// <summary>An audit result (Prüfbescheid) received over euBP (table EUBPPRUEFERGEBNIS).</summary>
    public class EuBPPruefergebnis
    {
        public virtual int Id { get; set; }
        public virtual Mandant Mandant { get; set; }
        public virtual Firma Firma { get; set; }
        /// <summary>
        /// Stored as text beside the Firma link, so the two can be set independently.
        /// </summary>
        public virtual string Betriebsnummer { get; set; }
        public virtual string Dateiname { get; set; }
        /// <summary>
        /// Content of the received file, mapped as a BLOB.
        /// </summary>
        public virtual byte[] Daten { get; set; }
        public virtual DateTime DatumErstellung { get; set; }
        /// <summary>
        /// Nullable, while DatumErstellung is not.
        /// </summary>
        public virtual DateTime? EndePruefzeitraum { get; set; }
    }

    public class EuBPPruefergebnisMap : ClassMapping<EuBPPruefergebnis>
    {
        public EuBPPruefergebnisMap()
        {
            Table("EUBPPRUEFERGEBNIS");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Mandant, m => m.Column("MANDANT_ID"));
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
            Property(x => x.Betriebsnummer, m => m.Column("BETRIEBSNUMMER"));
            Property(x => x.Dateiname, m => m.Column("DATEINAME"));
            Property(x => x.Daten, m => { m.Column("DATEN"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.DatumErstellung, m => m.Column("DATUMERSTELLUNG"));
            Property(x => x.EndePruefzeitraum, m => m.Column("ENDEPRUEFZEITRAUM"));
        }
    }
}
