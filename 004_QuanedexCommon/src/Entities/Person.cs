using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>
    /// An employee of a company (table PERSON).
    /// </summary>
    public class Person
    {
        public virtual int Id { get; set; }
        public virtual string Personalnummer { get; set; }
        public virtual string RVN { get; set; }
        public virtual string Vorname { get; set; }
        public virtual string Nachname { get; set; }
        public virtual bool IstGeloescht { get; set; }
        public virtual int? Dabpv_Abo_Status { get; set; }
        public virtual bool DabpvIgnorieren { get; set; }
    }

    public class PersonMap : ClassMapping<Person>
    {
        public PersonMap()
        {
            Table("PERSON");
            Id(x => x.Id, m => m.Generator(Generators.Native));
            Property(x => x.Personalnummer);
            Property(x => x.RVN);
            Property(x => x.Vorname);
            Property(x => x.Nachname);
            Property(x => x.IstGeloescht);
            Property(x => x.Dabpv_Abo_Status);
            Property(x => x.DabpvIgnorieren);
        }
    }
}
