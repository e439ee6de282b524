using System.Data.Common;
using NHibernate;
using NHibernate.Cfg;

namespace Quanedex.Common.Database
{
  /// <summary>
  /// A database of the program: its NHibernate configuration and session factory, and raw ADO.NET access.
  /// </summary>
  public interface IDatabase
  {
    ISessionFactory SessionFactory { get; }

    Configuration Configuration { get; }

    string ConnectionString { get; }

    DbProviderFactory GetProvider();

    IIdUpdater CreateIdUpdater();
  }

  /// <summary>
  /// Hands out the next ID of a legacy table within the given connection and transaction.
  /// </summary>
  public interface IIdUpdater
  {
    int NextId(DbConnection connection, ITransaction transaction, string tableName);
  }
}
