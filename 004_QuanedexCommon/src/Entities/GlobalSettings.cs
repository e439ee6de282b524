using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
  /// <summary>
  /// A key/value setting kept in the database for all users.
  /// </summary>
  public class GlobalSettings
  {
    public virtual string Key { get; set; }

    public virtual string Value { get; set; }
  }

  public class GlobalSettingsMap : ClassMapping<GlobalSettings>
  {
    public GlobalSettingsMap()
    {
      Table("GLOBALSETTINGS");
      Id(x => x.Key, m => m.Column("`KEY`"));
      Property(x => x.Value, m => m.Column("`VALUE`"));
    }
  }
}
