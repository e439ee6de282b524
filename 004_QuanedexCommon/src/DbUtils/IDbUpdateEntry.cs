using System;
using System.Collections.Generic;

namespace Quanedex.Common.DbUtils
{
  /// <summary>
  /// One step of the schema: the SQL statements that bring the database to <see cref="Version"/>.
  /// </summary>
  public interface IDbUpdateEntry
  {
    Version Version { get; }

    /// <summary>The lowest program version that works with a database of this version, if any.</summary>
    Version MinAppVersion { get; }

    IReadOnlyList<string> Statements { get; }
  }

  public class DbUpdateEntry : IDbUpdateEntry
  {
    public DbUpdateEntry(string version, string minAppVersion, params string[] statements)
    {
      Version = new Version(version);
      MinAppVersion = minAppVersion == null ? null : new Version(minAppVersion);
      Statements = statements;
    }

    public Version Version { get; }

    public Version MinAppVersion { get; }

    public IReadOnlyList<string> Statements { get; }
  }
}
