using System;
using NHibernate;
using Quanedex.Common.Database;

namespace Quanedex.Entities.NhUtils
{
  /// <summary>
  /// Hands out new IDs for tables whose IDs the program assigns itself.
  /// </summary>
  public interface ILegacyIdProvider : IDisposable
  {
    object NewId(ISession session, string tableName);

    object NewId(ISessionFactory sessionFactory, string tableName);
  }

  public class LegacyIdProvider : IDisposable
  {
    private readonly IIdUpdater _idUpdater;
    private bool _disposed;

    public LegacyIdProvider(IIdUpdater idUpdater)
    {
      _idUpdater = idUpdater;
    }

    /// <summary>Takes the ID within the session's connection and current transaction.</summary>
    public object NewId(ISession session, string tableName)
    {
      CheckDisposed();
      return _idUpdater.NextId(session.Connection, session.GetCurrentTransaction(), tableName);
    }

    /// <summary>Takes the ID in a transaction of its own, committed at once.</summary>
    public object NewId(ISessionFactory sessionFactory, string tableName)
    {
      CheckDisposed();
      using var session = sessionFactory.OpenStatelessSession();
      using var tx = session.BeginTransaction();
      var id = _idUpdater.NextId(session.Connection, tx, tableName);
      tx.Commit();
      return id;
    }

    private void CheckDisposed()
    {
      if (_disposed) throw new ObjectDisposedException(nameof(LegacyIdProvider));
    }

    public void Dispose()
    {
      _disposed = true;
      (_idUpdater as IDisposable)?.Dispose();
    }
  }
}
