/*
 * Runs DbUtil's version queries against a fresh TestDatabase, opened directly or through the local
 * server. It checks how DDbConnection reports failed statements and a database type it cannot
 * connect, and how the legacy id counter advances per table inside and outside a transaction.
 */
using System;
using System.Linq;
using Quanedex.Common;
using Quanedex.Common.Database.Firebird;
using Quanedex.Entities;
using Xunit;

namespace Backend.Tests.Database;

public class DbUtilTests
{
    /// <summary>
    /// Taken from the update list itself, so a new update entry needs no change to these tests.
    /// </summary>
    private static readonly Version Newest = FbDatabase.DbUpdateEntries.Max(x => x.Version);

    [Fact]
    public void ANewDatabaseIsCreatedWithAllUpdatesAndItsVersions()
    {
        using var db = new TestDatabase();

        Assert.Equal(Newest, DbUtil.GetMaxDbVersion());
        Assert.Equal(new Version(24, 1, 4), DbUtil.GetMinAppVersion());
        Assert.False(DbUtil.UpdatesVorhanden(new Version(1, 0)));
    }

    [Fact]
    public void ADatabaseFileIsReachedThroughTheServerOnThisMachine()
    {
        using var db = new TestDatabase(DDatabaseType.DatabaseOverLocalServer);

        Assert.Equal(Newest, DbUtil.GetMaxDbVersion());
    }

    [Fact]
    public void MissingUpdatesAreFoundUnlessTheNewestIsTheGivenVersion()
    {
        using var db = new TestDatabase();
        using (var con = new DDbConnection())
        {
            Assert.True(con.Connect(0));
            // A new database holds one DBVERSION row per update entry, so the delete reports
            // exactly that count.
            Assert.Equal(FbDatabase.DbUpdateEntries.Count, con.ExecuteNonQuery("DELETE FROM DBVERSION"));
            Assert.Equal("0", con.ExecuteQueryString("SELECT COUNT(*) FROM DBVERSION"));
            // Failures do not throw: a query yields null, and a statement leaves AccessError in
            // Result and a message naming the table in Error.
            Assert.Null(con.ExecuteQuery("SELECT * FROM NO_SUCH_TABLE"));
            con.ExecuteNonQuery("DELETE FROM NO_SUCH_TABLE");
            Assert.Equal(DDbConnection.Results.AccessError, con.Result);
            Assert.Contains("NO_SUCH_TABLE", con.Error);
        }

        // With the table empty, updates are reported for an old version but not when the newest
        // version is the one given.
        Assert.True(DbUtil.UpdatesVorhanden(new Version(1, 0)));
        Assert.False(DbUtil.UpdatesVorhanden(Newest));
    }

    [Fact]
    public void AConnectionOfATypeWithoutProvider_IsRefused_AndDisposedQuietly()
    {
        using var con = new DDbConnection(DDbConnection.DbType.Oracle);

        Assert.False(con.Connect(0));
        Assert.Equal(DDbConnection.Results.ConnectionError, con.Result);
    }

    [Fact]
    public void DatabasesBefore_10_0_443_NeedAppVersion_24_1_4()
    {
        using var db = new TestDatabase();
        using (var session = DbUtil.DatabaseHelper.SessionFactory.OpenSession())
        using (var tx = session.BeginTransaction())
        {
            foreach (var row in session.Query<DbVersion>().ToList()) session.Delete(row);
            // One old version requiring a high app version, and one row that is no version at all;
            // the maximum skips the unparsable row, and the required app version stays 24.1.4
            // despite both rows.
            session.Save(new DbVersion { Version = "10.0.442", MinAppVersion = "30.0" });
            session.Save(new DbVersion { Version = "kaputt", MinAppVersion = "31.0" });
            tx.Commit();
        }

        Assert.Equal(new Version(10, 0, 442), DbUtil.GetMaxDbVersion());
        Assert.Equal(new Version(24, 1, 4), DbUtil.GetMinAppVersion());
    }

    [Fact]
    public void LegacyIdsCountUpPerTableAndFollowTheSessionsTransaction()
    {
        using var db = new TestDatabase();
        var factory = DbUtil.DatabaseHelper.SessionFactory;

        Assert.Equal(1, DbUtil.LegacyIdProvider.NewId(factory, "MANDANT"));
        Assert.Equal(1, DbUtil.LegacyIdProvider.NewId(factory, "FIRMA"));
        // This transaction is never committed, so its increment to 2 is rolled back and the next
        // id drawn through the factory is 2 again.
        using (var session = factory.OpenSession())
        using (session.BeginTransaction())
        {
            Assert.Equal(2, DbUtil.LegacyIdProvider.NewId(session, "MANDANT"));
        }

        Assert.Equal(2, DbUtil.LegacyIdProvider.NewId(factory, "MANDANT"));
    }
}
