/*
 * Maps DBVERSION rows, keyed by the version string itself, so each schema version is recorded
 * once, with its optional minimum program version.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
  /// <summary>
  /// One applied schema update (see FbDatabase.DbUpdateEntries).
  /// </summary>
  public class DbVersion
  {
    public virtual string Version { get; set; }

    public virtual string MinAppVersion { get; set; }
  }

  public class DbVersionMap : ClassMapping<DbVersion>
  {
    public DbVersionMap()
    {
      Table("DBVERSION");
      Id(x => x.Version, m => m.Column("VERSION"));
      Property(x => x.MinAppVersion, m => m.Column("MINAPPVERSION"));
    }
  }
}
