using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
  /// <summary>
  /// A tenant (Mandant) of the program. IDs are assigned by the program (DbUtil.LegacyIdProvider).
  /// </summary>
  public class Mandant
  {
    public virtual int Id { get; set; }

    public virtual string Name { get; set; }

    /// <summary>The sender of the Mandant's online messages.</summary>
    public virtual AbsenderOnlineversand Absender { get; set; }

    public virtual LohnPortal LohnPortal { get; set; }
  }

  /// <summary>
  /// The Mandant's access to the payroll portal; null when no column of it is set.
  /// </summary>
  public class LohnPortal
  {
    public virtual byte[] EncryptedBearerToken { get; set; }
  }

  public class MandantMap : ClassMapping<Mandant>
  {
    public MandantMap()
    {
      Table("MANDANT");
      Id(x => x.Id, m =>
      {
        m.Column("ID");
        m.Generator(Generators.Assigned);
      });
      Property(x => x.Name, m => m.Column("NAME"));
      ManyToOne(x => x.Absender, m => m.Column("ABSENDER_ID"));
      Component(x => x.LohnPortal, c =>
      {
        c.Property(x => x.EncryptedBearerToken, m => m.Column("LOHNPORTAL_TOKEN"));
      });
    }
  }
}
