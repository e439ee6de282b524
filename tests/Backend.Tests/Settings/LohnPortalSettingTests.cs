/*
 * Checks that LohnPortalConfigured looks in the database for the Mandant of the current company.
 * It stays false until a Mandant with that id and a stored bearer token has been committed.
 */
using Backend.Tests.Database;
using Quanedex.Common;
using Quanedex.Entities;
using Xunit;

namespace Backend.Tests.Settings;

public class LohnPortalSettingTests
{
    [Fact]
    public void LohnPortal_IsConfiguredWhenTheCurrentCompanyHasAToken()
    {
        using var folders = new SettingsFolders();
        using var db = new TestDatabase();
        DConfiguration.SysCurrentCompanyId = 7;
        Assert.False(DConfiguration.LohnPortalConfigured);

        using (var session = db.Database.SessionFactory.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            session.Save(new Mandant { Id = 7, LohnPortal = new LohnPortal { EncryptedBearerToken = new byte[] { 1 } } });
            transaction.Commit();
        }

        // The committed Mandant 7 is the one that DOffice.MandantId and LohnPortalConfigured then
        // find through SysCurrentCompanyId.
        Assert.Equal(7, DOffice.MandantId);
        Assert.True(DConfiguration.LohnPortalConfigured);
    }
}
