/*
 * Maps the online-sending settings to table EVESETTINGS. The nested ELSTER settings and their
 * signature certificate are flattened into plain columns of that table.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Quanedex.Entities.Settings;

namespace Quanedex.Entities
{
    /// <summary>The settings of online sending (table EVESETTINGS); the ELSTER part is a component.</summary>
    public class EveSettings
    {
        public virtual int EveSettingsId { get; set; }
        public virtual ElsterSettings Elster { get; set; }
    }

    public class EveSettingsMap : ClassMapping<EveSettings>
    {
        public EveSettingsMap()
        {
            Table("EVESETTINGS");
            Id(x => x.EveSettingsId, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            // A component has no table of its own. If ELSTER_MODE and ELSTER_DRIVER are both null,
            // NHibernate loads Elster as null.
            Component(x => x.Elster, c =>
            {
                c.Property(x => x.Mode, m => m.Column("ELSTER_MODE"));
                c.Component(x => x.SignatureCertificate, s => s.Property(x => x.Driver, m => m.Column("ELSTER_DRIVER")));
            });
        }
    }
}
