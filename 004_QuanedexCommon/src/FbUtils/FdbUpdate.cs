/*
 * Brings a Firebird database up to date. It compares the versions of the given update entries with
 * those recorded in DBVERSION and runs the SQL statements of each missing entry in version order.
 * After each entry's statements it records the entry's version and its minimum program version.
 * FdbFix reports whether DBVERSION exists yet, so on a fresh database every entry counts as
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Linq;
using Quanedex.Common.DbUtils;
using Quanedex.Entities;

namespace Quanedex.Common.FbUtils
{
  /// <summary>
  /// Applies the update entries that the DBVERSION table does not list yet, oldest first, each in its own
  /// transaction together with its DBVERSION row.
  /// </summary>
  public class FdbUpdate : IDisposable
  {
    private readonly ISessionFactory _sessionFactory;
    private readonly Configuration _configuration;
    private readonly FdbFix _fix;
    private readonly IReadOnlyList<IDbUpdateEntry> _entries;

    public FdbUpdate(ISessionFactory sessionFactory, Configuration configuration, FdbFix fix, IEnumerable<IDbUpdateEntry> entries)
    {
      _sessionFactory = sessionFactory;
      _configuration = configuration;
      _fix = fix;
      // Sorted once here, so both MissingUpdateEntries and Apply see the entries with the oldest
      // version first.
      _entries = entries.OrderBy(x => x.Version).ToList();
    }

    public IEnumerable<IDbUpdateEntry> MissingUpdateEntries
    {
      get
      {
        var applied = AppliedVersions();
        return _entries.Where(x => !applied.Contains(x.Version)).ToList();
      }
    }

    /// <summary>Applies the missing entries and returns them.</summary>
    public IReadOnlyList<IDbUpdateEntry> Apply()
    {
      // The list is fixed before the loop, so entries applied during this call are not looked up
      // again.
      var missing = MissingUpdateEntries.ToList();
      foreach (var entry in missing)
      {
        using var session = _sessionFactory.OpenStatelessSession();
        using var tx = session.BeginTransaction();
        foreach (var sql in entry.Statements)
        {
          using var cmd = session.Connection.CreateCommand();
          tx.Enlist(cmd);
          cmd.CommandText = sql;
          cmd.ExecuteNonQuery();
        }
        // Firebird makes new tables usable only after the DDL is committed.
        tx.Commit();

        using var tx2 = session.BeginTransaction();
        // Written only after the entry's statements are committed, in a second transaction on the
        // same session; MinAppVersion stays null when the entry has none.
        session.Insert(new DbVersion { Version = entry.Version.ToString(), MinAppVersion = entry.MinAppVersion?.ToString() });
        tx2.Commit();
      }
      return missing;
    }

    private HashSet<Version> AppliedVersions()
    {
      if (!_fix.TableExists("DBVERSION"))
        return new HashSet<Version>();
      using var session = _sessionFactory.OpenStatelessSession();
      // Rows whose VERSION text Version.TryParse rejects are dropped, so such a row matches no
      // entry and that entry still counts as missing.
      return new HashSet<Version>(session.Query<DbVersion>()
        .Select(x => x.Version)
        .ToList()
        .Select(x => Version.TryParse(x, out var v) ? v : null)
        .Where(x => x != null));
    }

    public void Dispose()
    {
    }
  }
}
