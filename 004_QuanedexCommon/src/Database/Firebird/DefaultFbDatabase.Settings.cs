using FirebirdSql.Data.FirebirdClient;

namespace Quanedex.Common.Database.Firebird
{
  public partial class DefaultFbDatabase
  {
    /// <summary>
    /// Server: SysDbNameForServer ("server[/port]:file-or-alias"); DatabaseOverLocalServer: SysDbName through the
    /// server on this machine; Embedded and LocalDatabase: SysDbName opened by the embedded engine.
    /// </summary>
    private static string ConnectionStringFromSettings()
    {
      var builder = new FbConnectionStringBuilder
      {
        UserID = DConfiguration.SysDbUserName,
        Password = DConfiguration.SysDbUserPassword,
        Charset = "UTF8",
      };
      switch (DConfiguration.SysDbType)
      {
        case DDatabaseType.Server:
          builder.Database = DConfiguration.SysDbNameForServer;
          break;
        case DDatabaseType.DatabaseOverLocalServer:
          builder.DataSource = "localhost";
          builder.Database = DConfiguration.SysDbName;
          break;
        default:
          builder.ServerType = FbServerType.Embedded;
          builder.Database = DConfiguration.SysDbName;
          break;
      }
      return builder.ConnectionString;
    }
  }
}
