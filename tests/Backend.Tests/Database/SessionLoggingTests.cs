/*
 * Checks that SessionStatusLogger lists a session under its NHibernate session id as Open while it
 * lives, drops it from the open-only dump once it is disposed, and keeps it as Disposed in the
 * full dump.
 */
using NHibernate.Engine;
using Quanedex.Common.Logging;
using Xunit;

namespace Backend.Tests.Database;

public class SessionLoggingTests
{
    [Fact]
    public void DumpTracksAnOpenSessionUntilItIsDisposed()
    {
        using var db = new TestDatabase();
        var session = db.Database.SessionFactory.OpenSession();
        var id = ((ISessionImplementor)session).SessionId;

        Assert.Contains($"{id}: Open", SessionStatusLogger.Dump(openOnly: true));

        session.Dispose();
        Assert.DoesNotContain(id.ToString(), SessionStatusLogger.Dump(openOnly: true));
        Assert.Contains($"{id}: Disposed", SessionStatusLogger.Dump());
    }
}
