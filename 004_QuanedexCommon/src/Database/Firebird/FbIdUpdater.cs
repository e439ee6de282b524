/*
 * NextId upper-cases the table name so that case variants share one LEGACYID row. It then runs an
 * UPDATE ... RETURNING that raises LASTID and yields the new value. When no row matches, that
 * result is null or DBNull, so NextId inserts the row at 1 and returns 1. Execute runs both
 * statements on the caller's connection, enlisted in the NHibernate transaction if one is given.
 */
using System;
using System.Data.Common;
using NHibernate;

namespace Quanedex.Common.Database.Firebird
{
  /// <summary>
  /// Keeps the last ID of each legacy table in LEGACYID and counts it up.
  /// </summary>
  public class FbIdUpdater : IIdUpdater
  {
    public int NextId(DbConnection connection, ITransaction transaction, string tableName)
    {
      var name = tableName.ToUpperInvariant();
      var next = Execute(connection, transaction, "UPDATE LEGACYID SET LASTID = LASTID + 1 WHERE TABLENAME = @name RETURNING LASTID", name, true);
      if (next != null && next != DBNull.Value)
        return Convert.ToInt32(next);

      Execute(connection, transaction, "INSERT INTO LEGACYID (TABLENAME, LASTID) VALUES (@name, 1)", name, false);
      return 1;
    }

    private static object Execute(DbConnection connection, ITransaction transaction, string sql, string name, bool scalar)
    {
      using var cmd = connection.CreateCommand();
      transaction?.Enlist(cmd);
      cmd.CommandText = sql;
      var p = cmd.CreateParameter();
      p.ParameterName = "@name";
      p.Value = name;
      cmd.Parameters.Add(p);
      return scalar ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
    }
  }
}
