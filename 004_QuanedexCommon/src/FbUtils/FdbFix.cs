using NHibernate;

namespace Quanedex.Common.FbUtils
{
  /// <summary>
  /// Looks at the state of a Firebird database before updates are read or applied.
  /// </summary>
  public class FdbFix
  {
    private readonly ISessionFactory _sessionFactory;

    public FdbFix(ISessionFactory sessionFactory)
    {
      _sessionFactory = sessionFactory;
    }

    public bool TableExists(string tableName)
    {
      using var session = _sessionFactory.OpenStatelessSession();
      using var cmd = session.Connection.CreateCommand();
      cmd.CommandText = "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @name";
      var p = cmd.CreateParameter();
      p.ParameterName = "@name";
      p.Value = tableName.ToUpperInvariant();
      cmd.Parameters.Add(p);
      return System.Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }
  }
}
