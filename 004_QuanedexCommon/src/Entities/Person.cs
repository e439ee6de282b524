/*
 * Maps employees to table PERSON with an id the caller assigns, and links each employee to its
 * company and to a site through foreign key columns.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>
    /// An employee of a company (table PERSON). IDs are assigned by the payroll.
    /// </summary>
    public class Person
    {
        public virtual int Id { get; set; }
        public virtual Firma Firma { get; set; }
        public virtual Betriebsstaette Betriebsstaette { get; set; }
        public virtual string Personalnummer { get; set; }
        public virtual string RVN { get; set; }
        public virtual string Vorname { get; set; }
        public virtual string Nachname { get; set; }
        /// <summary>
        /// Deletion is recorded as a flag in column ISTGELOESCHT.
        /// </summary>
        public virtual bool IstGeloescht { get; set; }
        /// <summary>
        /// A nullable int, so null (no value stored) is different from 0.
        /// </summary>
        public virtual int? Dabpv_Abo_Status { get; set; }
        public virtual bool DabpvIgnorieren { get; set; }
    }

    public class PersonMap : ClassMapping<Person>
    {
        public PersonMap()
        {
            Table("PERSON");
            // Assigned: the caller sets Id before saving, and NHibernate generates none.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            ManyToOne(x => x.Firma, m => m.Column("FIRMA_ID"));
            ManyToOne(x => x.Betriebsstaette, m => m.Column("BETRIEBSSTAETTE_ID"));
            Property(x => x.Personalnummer, m => m.Column("PERSONALNUMMER"));
            Property(x => x.RVN, m => m.Column("RVN"));
            Property(x => x.Vorname, m => m.Column("VORNAME"));
            Property(x => x.Nachname, m => m.Column("NACHNAME"));
            Property(x => x.IstGeloescht, m => m.Column("ISTGELOESCHT"));
            Property(x => x.Dabpv_Abo_Status, m => m.Column("DABPV_ABO_STATUS"));
            Property(x => x.DabpvIgnorieren, m => m.Column("DABPVIGNORIEREN"));
        }
    }
}
