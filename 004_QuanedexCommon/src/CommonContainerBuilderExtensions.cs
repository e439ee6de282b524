/*
 * Registers the database services for dependency injection. It adds Firebird support, a singleton
 * path searcher and a singleton session factory taken from IDatabase. Each scope gets its own
 * NHibernate session and its own stateless session, opened from that shared factory.
 */
using Quanedex.Common.Database;
using Quanedex.LegacyConfiguration;
using Quanedex.Start.DatabaseSupport;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;

namespace Quanedex.Common
{
  public static class CommonContainerBuilderExtensions
  {
    public static IServiceCollection AddDatabase(this IServiceCollection serviceCollection) =>
      serviceCollection
        .AddFirebirdDatabaseSupport()
        .AddSingleton<IPathSearcher>(_ => DOffice.PathSearcher)
        .AddSingleton<ISessionFactory>(sp => sp.GetRequiredService<IDatabase>().SessionFactory)
        .AddScoped<ISession>(sp => sp.GetRequiredService<ISessionFactory>().OpenSession())
        .AddScoped<IStatelessSession>(sp => sp.GetRequiredService<ISessionFactory>().OpenStatelessSession());
  }
}
