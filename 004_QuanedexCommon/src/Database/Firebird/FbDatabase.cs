using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quanedex.Common.DbUtils;

namespace Quanedex.Common.Database.Firebird
{
  /// <summary>
  /// The schema of the Firebird database as update entries, applied by FdbUpdate oldest first; the
  /// DBVERSION table records the applied ones.
  /// </summary>
  /// <remarks>
  /// Each entry is a static field of type <see cref="DbUpdateEntry"/> in this partial class; another file
  /// adds its tables with a field of its own (for example in FbDatabase.Eve.cs):
  /// <code>private static readonly DbUpdateEntry Update_10_0_444 = new("10.0.444", null, "CREATE TABLE ...");</code>
  /// Versions are unique and only grow; an applied entry is never changed, a change comes as a new entry.
  /// Table and column names are upper case.
  /// </remarks>
  public static partial class FbDatabase
  {
    private static IReadOnlyList<IDbUpdateEntry> _dbUpdateEntries;

    public static IReadOnlyList<IDbUpdateEntry> DbUpdateEntries =>
      _dbUpdateEntries ??= typeof(FbDatabase)
        .GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
        .Where(x => typeof(IDbUpdateEntry).IsAssignableFrom(x.FieldType))
        .Select(x => (IDbUpdateEntry)x.GetValue(null))
        .OrderBy(x => x.Version)
        .ToList();

    private static readonly DbUpdateEntry Update_10_0_443 = new(
      "10.0.443", "24.1.4",
      "CREATE TABLE DBVERSION (VERSION VARCHAR(20) NOT NULL PRIMARY KEY, MINAPPVERSION VARCHAR(20))",
      "CREATE TABLE LEGACYID (TABLENAME VARCHAR(63) NOT NULL PRIMARY KEY, LASTID INTEGER NOT NULL)",
      "CREATE TABLE GLOBALSETTINGS (\"KEY\" VARCHAR(100) NOT NULL PRIMARY KEY, \"VALUE\" VARCHAR(4000))",
      "CREATE TABLE MANDANT (ID INTEGER NOT NULL PRIMARY KEY, LOHNPORTAL_TOKEN BLOB SUB_TYPE BINARY)");
  }
}
