/*
 * Maps the company-side records: companies of a Mandant, their sites, refunds per person, company
 * messages to insurers and the insurers' stored replies. Every id except that of FirmaRueckmeldung
 * is assigned, so the caller must set Id before saving. FirmaRueckmeldung takes its id from the
 * sequence EVE_ID. Every link is a many-to-one foreign key column, and none of these classes holds
 * a collection of the others.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>A company of a Mandant (table FIRMA). IDs are assigned by the payroll.</summary>
    public class Firma
    {
        public virtual int Id { get; set; }
        public virtual Mandant Mandant { get; set; }
        public virtual string Betriebsnummer { get; set; }
        public virtual string Name1 { get; set; }
    }

    public class FirmaMap : ClassMapping<Firma>
    {
        public FirmaMap()
        {
            Table("FIRMA");
            // With an assigned id, NHibernate inserts whatever Id is set. A value already present
            // in FIRMA conflicts with that row.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            ManyToOne(x => x.Mandant, m => m.Column("MANDANT_ID"));
            Property(x => x.Betriebsnummer, m => m.Column("BETRIEBSNUMMER"));
            Property(x => x.Name1, m => m.Column("NAME1"));
        }
    }

    /// <summary>A site of a company with its own company number (table BETRIEBSSTAETTE).</summary>
    public class Betriebsstaette
    {
        public virtual int Id { get; set; }
        public virtual Firma Firma { get; set; }
        /// <summary>
        /// A site keeps its own Betriebsnummer, separate from that of its company.
        /// </summary>
        public virtual string Betriebsnummer { get; set; }
        public virtual string Name1 { get; set; }
    }

    public class BetriebsstaetteMap : ClassMapping<Betriebsstaette>
    {
        public BetriebsstaetteMap()
        {
            Table("BETRIEBSSTAETTE");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
            Property(x => x.Betriebsnummer, m => m.Column("BETRIEBSNUMMER"));
            Property(x => x.Name1, m => m.Column("NAME1"));
        }
    }

    /// <summary>A refund of a person's pay; DSRA02 replies name its id (table ENTGELTERSTATTUNG).</summary>
    public class EntgeltErstattung
    {
        public virtual int Id { get; set; }
        public virtual Person Person { get; set; }
    }

    public class EntgeltErstattungMap : ClassMapping<EntgeltErstattung>
    {
        public EntgeltErstattungMap()
        {
            Table("ENTGELTERSTATTUNG");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            ManyToOne(x => x.Person, m => m.Column("PERSON_ID"));
        }
    }

    /// <summary>A company's message to a health insurer; DBBM replies name its id in DSID (table FIRMAMELDUNGGKV).</summary>
    public class FirmaMeldungGKV
    {
        /// <summary>
        /// The only string id in this file. It is still assigned, not generated.
        /// </summary>
        public virtual string Id { get; set; }
        public virtual Firma Firma { get; set; }
    }

    public class FirmaMeldungGKVMap : ClassMapping<FirmaMeldungGKV>
    {
        public FirmaMeldungGKVMap()
        {
            Table("FIRMAMELDUNGGKV");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
        }
    }

    /// <summary>A reply of an insurer stored for a company (table FIRMARUECKMELDUNG).</summary>
    public class FirmaRueckmeldung
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// An enum mapped to column TYP. Status, next to it, is a plain int with no enum behind it.
        /// </summary>
        public virtual FirmaRueckmeldungTyp Type { get; set; }
        public virtual int Status { get; set; }
        public virtual System.DateTime Change { get; set; }
        public virtual System.DateTime Create { get; set; }
        public virtual Firma Firma { get; set; }
        public virtual string FileName { get; set; }
        public virtual string Data { get; set; }
        public virtual string Text1 { get; set; }
    }

    public class FirmaRueckmeldungMap : ClassMapping<FirmaRueckmeldung>
    {
        public FirmaRueckmeldungMap()
        {
            Table("FIRMARUECKMELDUNG");
            // Unlike the other maps in this file, this id comes from the sequence EVE_ID, so no Id
            // needs to be set before saving.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            Property(x => x.Type, m => m.Column("TYP"));
            Property(x => x.Status, m => m.Column("STATUS"));
            // The property names Change and Create map to GEAENDERT and ERSTELLT, so search by
            // column name when matching SQL.
            Property(x => x.Change, m => m.Column("GEAENDERT"));
            Property(x => x.Create, m => m.Column("ERSTELLT"));
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
            Property(x => x.FileName, m => m.Column("DATEINAME"));
            // StringClob stores the reply text as a CLOB, so its length is not bound by a varchar
            // size.
            Property(x => x.Data, m => { m.Column("DATEN"); m.Type(NHibernate.NHibernateUtil.StringClob); });
            Property(x => x.Text1, m => m.Column("TEXT1"));
        }
    }
}
