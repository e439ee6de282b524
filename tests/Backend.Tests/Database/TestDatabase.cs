using System;
using System.IO;
using System.Runtime.CompilerServices;
using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using NLog;
using NLog.Config;
using NLog.Targets;
using Quanedex.Common;
using Quanedex.Common.Database.Firebird;

namespace Backend.Tests.Database;

/// <summary>
/// A uniquely named database on the local Firebird server (SYSDBA password from ISC_PASSWORD, as test.sh
/// sets it), created by the program's code on first use and dropped on Dispose.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    [ModuleInitializer]
    internal static void SetUpLogging()
    {
        // As the start does: NHibernate logs through NLog, with session events at Debug level.
        var config = new LoggingConfiguration();
        config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, new NullTarget("sessions"), "NHibernate.Impl.SessionImpl");
        LogManager.Configuration = config;
        NHibernateLogger.SetLoggersFactory(new NLogFactory());
    }

    public TestDatabase()
    {
        var file = Path.Combine(Path.GetTempPath(), "qdb-" + Guid.NewGuid().ToString("N") + ".fdb");
        ConnectionString = new FbConnectionStringBuilder
        {
            DataSource = "127.0.0.1",
            Database = file,
            UserID = "SYSDBA",
            Password = Environment.GetEnvironmentVariable("ISC_PASSWORD"),
            Charset = "UTF8",
        }.ConnectionString;
        Database = new DefaultFbDatabase(ConnectionString);
        DbUtil.DatabaseHelper = Database;
    }

    public string ConnectionString { get; }

    public DefaultFbDatabase Database { get; }

    public void Dispose()
    {
        DbUtil.DatabaseHelper = null;
        Database.SessionFactory.Dispose();
        FbConnection.ClearAllPools();
        FbConnection.DropDatabase(ConnectionString);
    }
}
