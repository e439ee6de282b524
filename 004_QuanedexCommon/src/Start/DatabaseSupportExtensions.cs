using Microsoft.Extensions.DependencyInjection;
using Quanedex.Common.Database;
using Quanedex.Common.Database.Firebird;

namespace Quanedex.Start.DatabaseSupport
{
  public static class DatabaseSupportExtensions
  {
    /// <summary>
    /// Registers the program's Firebird database as the one <see cref="IDatabase"/>.
    /// </summary>
    public static IServiceCollection AddFirebirdDatabaseSupport(this IServiceCollection services) =>
      services.AddSingleton<IDatabase>(_ => new DefaultFbDatabase());
  }
}
