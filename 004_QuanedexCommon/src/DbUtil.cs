/*
 * Gives static access to the application database. It holds a settable IDatabase, which falls back
 * to the service provider and then to a default Firebird instance. It also offers version queries
 * over DbVersion rows, a lazily built legacy ID provider and a check for missing database updates.
 * Each query opens its own stateless session from DatabaseHelper's session factory, so the
 * database in effect at call time decides what is read.
 */
using Quanedex.Common.Database;
using Quanedex.Common.Database.Firebird;
using Quanedex.Common.DbUtils;
using Quanedex.Common.FbUtils;
using Quanedex.Entities;
using Quanedex.Entities.NhUtils;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using NHibernate.Dialect;
using NHibernate.Engine;
using NHibernate.Linq;
using System;
using System.Linq;
using ISession = NHibernate.ISession;
using ISessionFactory = NHibernate.ISessionFactory;

namespace Quanedex.Common
{
  /// <summary>
  /// Hilfsmethoden für die Arbeit mit der DB
  /// </summary>
  public static class DbUtil
  {
    [CanBeNull] private static IDatabase _databaseHelper;

    internal static IDatabase DefaultDatabase { get; } = new DefaultFbDatabase();

    [NotNull]
    public static IDatabase DatabaseHelper
    {
      // The first IDatabase resolved from the provider is cached. While the provider is null
      // nothing is cached and DefaultDatabase is returned, so a provider that appears later is
      // still picked up. Setting null clears the cache.
      get => (_databaseHelper ??= DSystem.InternalServiceProvider?.GetRequiredService<IDatabase>())
             ?? DefaultDatabase;
      set => _databaseHelper = value;
    }

    public static Version GetMaxDbVersion()
    {
      using var session = DatabaseHelper.SessionFactory.OpenStatelessSession();
      // Version strings are parsed in memory after ToList, and unparsable ones are dropped.
      // Comparison is per numeric field, so 10.0.99 counts as lower than 10.0.443. With no
      // parsable rows, Max on this reference type yields null.
      return session.Query<DbVersion>()
        .Select(x => x.Version)
        .ToList()
        .Select(x => Version.TryParse(x, out var parsed) ? Tuple.Create(true, parsed) : Tuple.Create(false, (Version)null!))
        .Where(x => x.Item1)
        .Select(x => x.Item2)
        .Max();
    }

    public static Version GetMinAppVersion()
    {
      // Databases below 10.0.443 get the fixed minimum 24.1.4, without MinAppVersion being read.
      if (GetMaxDbVersion() < new Version(10, 0, 443))
        return new Version(24, 1, 4);

      using var session = DatabaseHelper.SessionFactory.OpenStatelessSession();
      return session.Query<DbVersion>()
        .Where(x => x.MinAppVersion != null)
        .Select(x => x.MinAppVersion!)
        .ToList()
        .Select(x => Version.TryParse(x, out var parsed) ? Tuple.Create(true, parsed) : Tuple.Create(false, (Version)null!))
        .Where(x => x.Item1)
        .Select(x => x.Item2)
        .Max();
    }

    [CanBeNull] private static ILegacyIdProvider _legacyIdProvider;

    public static ILegacyIdProvider LegacyIdProvider
    {
      get
      {
        // Locking on the type ensures concurrent first readers build only one provider, using the
        // DatabaseHelper current at that moment. The setter takes no lock and disposes the
        // existing provider before replacing it.
        lock (typeof(DbUtil))
        {
          return _legacyIdProvider
                 ?? (_legacyIdProvider = new LegacyIdProviderWrapper(new LegacyIdProvider(DatabaseHelper.CreateIdUpdater())));
        }
      }
      set
      {
        _legacyIdProvider?.Dispose();
        _legacyIdProvider = value;
      }
    }

    /// <summary>
    /// Überprüfung, ob alle Datenbankupdates eingespielt worden sind, die zu dieser Programmversion passen
    /// </summary>
    public static bool UpdatesVorhanden(Version version)
    {
      FdbFix dbFix = new FdbFix(DatabaseHelper.SessionFactory);

      var updateLevels = FbDatabase.DbUpdateEntries;

      using (var dbUpdate = new FdbUpdate(DatabaseHelper.SessionFactory, DatabaseHelper.Configuration, dbFix, updateLevels))
      {
        // Returns true only when some update is missing and the newest missing one differs from
        // the given version. With nothing missing it returns false.
        IDbUpdateEntry last = dbUpdate.MissingUpdateEntries.OrderByDescending(x => x.Version).FirstOrDefault();
        return last != null && last.Version != version;
      }
    }

    /// <summary>
    /// Exposes a LegacyIdProvider through the interface, forwarding both NewId overloads and
    /// Dispose unchanged.
    /// </summary>
    private class LegacyIdProviderWrapper : ILegacyIdProvider
    {
      private readonly LegacyIdProvider _provider;

      public LegacyIdProviderWrapper(LegacyIdProvider provider)
      {
        _provider = provider;
      }

      public object NewId(ISession session, string tableName)
      {
        return _provider.NewId(session, tableName);
      }

      public object NewId(ISessionFactory sessionFactory, string tableName)
      {
        return _provider.NewId(sessionFactory,tableName);
      }

      public void Dispose()
      {
        _provider.Dispose();
      }
    }
  }
}
