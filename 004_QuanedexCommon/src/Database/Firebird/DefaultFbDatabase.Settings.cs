using System;

namespace Quanedex.Common.Database.Firebird
{
  public partial class DefaultFbDatabase
  {
    private static string ConnectionStringFromSettings() =>
      throw new InvalidOperationException("Keine Datenbankeinstellungen vorhanden");
  }
}
