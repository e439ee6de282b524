/*
 * Builds the NHibernate access to a Firebird database as a chain of Lazy values: connection
 * string, then configuration, then session factory. Nothing is opened at construction; the first
 * read of SessionFactory or ConnectionString opens the database, creates it on an open I/O error,
 * builds the factory and applies the update entries.
 */
using System;
using System.Data.Common;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using Quanedex.Common.FbUtils;
using Quanedex.Entities;

namespace Quanedex.Common.Database.Firebird
{
  /// <summary>
  /// The program's Firebird database. On first use of the session factory the database is created when it
  /// is missing and brought to the newest schema (FbDatabase.DbUpdateEntries).
  /// </summary>
  public partial class DefaultFbDatabase : IDatabase
  {
    /// <summary>
    /// The Firebird error code that FbException.ErrorCode carries when opening fails with an I/O
    /// error; CreateWhenMissing takes it as a missing database.
    /// </summary>
    private const int IoErrorDuringOpen = 335544344;

    private readonly Lazy<string> _connectionString;
    private readonly Lazy<Configuration> _configuration;
    /// <summary>
    /// Lazy created from a delegate runs it only once, even under concurrent access, and an
    /// exception it throws is kept and thrown again on every later access.
    /// </summary>
    private readonly Lazy<ISessionFactory> _sessionFactory;

    /// <summary>The connection comes from the settings (DConfiguration.SysDb*) when first needed.</summary>
    public DefaultFbDatabase() : this(new Lazy<string>(ConnectionStringFromSettings))
    {
    }

    /// <summary>
    /// The given string is used unchanged, so the SysDb settings are not read.
    /// </summary>
    public DefaultFbDatabase(string connectionString) : this(new Lazy<string>(() => connectionString))
    {
    }

    private DefaultFbDatabase(Lazy<string> connectionString)
    {
      _connectionString = connectionString;
      _configuration = new Lazy<Configuration>(CreateConfiguration);
      _sessionFactory = new Lazy<ISessionFactory>(OpenDatabase);
    }

    public ISessionFactory SessionFactory => _sessionFactory.Value;

    public Configuration Configuration => _configuration.Value;

    /// <summary>The connection string of the database, which is created and updated first if need be.</summary>
    public string ConnectionString => SessionFactory != null ? _connectionString.Value : null;

    public DbProviderFactory GetProvider() => FirebirdClientFactory.Instance;

    public IIdUpdater CreateIdUpdater() => new FbIdUpdater();

    private Configuration CreateConfiguration()
    {
      var cfg = new Configuration();
      cfg.DataBaseIntegration(db =>
      {
        db.Dialect<FirebirdDialect>();
        db.Driver<FirebirdClientDriver>();
        // Reading the value here evaluates the connection string even when only Configuration is
        // requested.
        db.ConnectionString = _connectionString.Value;
      });
      var mapper = new ModelMapper();
      // Maps every exported, concrete, non-generic type in the entities assembly that implements
      // IConformistHoldersProvider.
      mapper.AddMappings(typeof(DbVersion).Assembly.GetExportedTypes()
        .Where(x => !x.IsAbstract && !x.IsGenericTypeDefinition && typeof(IConformistHoldersProvider).IsAssignableFrom(x)));
      cfg.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
      return cfg;
    }

    private ISessionFactory OpenDatabase()
    {
      CreateWhenMissing();
      // The database must exist before the factory is built, and the factory before FdbUpdate,
      // which works through it.
      var sessionFactory = Configuration.BuildSessionFactory();
      using (var update = new FdbUpdate(sessionFactory, Configuration, new FdbFix(sessionFactory), FbDatabase.DbUpdateEntries))
      {
        update.Apply();
      }
      return sessionFactory;
    }

    private void CreateWhenMissing()
    {
      try
      {
        using var connection = new FbConnection(_connectionString.Value);
        connection.Open();
      }
      catch (FbException e) when (e.ErrorCode == IoErrorDuringOpen)
      {
        // With overwrite false an existing file is never replaced; any other FbException
        // propagates to the caller.
        FbConnection.CreateDatabase(_connectionString.Value, overwrite: false);
      }
    }
  }
}
