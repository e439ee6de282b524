using System;
using System.IO;
using System.Runtime.CompilerServices;
using Backend.Tests.Settings;
using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using NLog;
using NLog.Config;
using NLog.Targets;
using Quanedex.Common;
using Quanedex.Common.Database;

namespace Backend.Tests.Database;

/// <summary>
/// A uniquely named database on the local Firebird server, named in the settings (in temporary stores) as
/// the start's set-up reads them (SYSDBA password from ISC_PASSWORD, as test.sh sets it). The program's code
/// creates it on first use; Dispose drops it.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private readonly SettingsFolders _folders;

    [ModuleInitializer]
    internal static void SetUpLogging()
    {
        // As the start does (NLog.config and SetUp), before NHibernate's session class takes its logger.
        var config = new LoggingConfiguration();
        config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, new NullTarget("sessions"), "NHibernate.Impl.SessionImpl");
        LogManager.Configuration = config;
        NHibernateLogger.SetLoggersFactory(new NLogFactory());
    }

    public TestDatabase(DDatabaseType type = DDatabaseType.Server)
    {
        var file = Path.Combine(Path.GetTempPath(), "qdb-" + Guid.NewGuid().ToString("N") + ".fdb");
        _folders = new SettingsFolders();
        DConfiguration.SysDbType = type;
        DConfiguration.SysDbNameForServer = "127.0.0.1:" + file;
        DConfiguration.SysDbName = file;
        DConfiguration.SysDbUserName = "SYSDBA";
        DConfiguration.SysDbUserPassword = Environment.GetEnvironmentVariable("ISC_PASSWORD");
        _folders.SetUp();
        // DbUtil keeps the database it resolved first; each test has its own.
        DbUtil.DatabaseHelper = null;
    }

    public IDatabase Database => DbUtil.DatabaseHelper;

    public void Dispose()
    {
        var connectionString = Database.ConnectionString;
        Database.SessionFactory.Dispose();
        DbUtil.DatabaseHelper = null;
        FbConnection.ClearAllPools();
        FbConnection.DropDatabase(connectionString);
        _folders.Dispose();
    }
}
