using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Common.Logging;

namespace Backend;

/// <summary>
/// The start of the back end: reads its command with DCmdLine (/name:value) and runs that job.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var cmd = new DCmdLine(args);
        if (cmd.ParamExists("help") || args.Length == 0)
        {
            PrintUsage();
            return 0;
        }

        SetUp(args, Path.Combine(DSystem.AppDir, "config.json"));

        if (cmd.ParamExists("import"))
        {
            var file = cmd.GetParamString("import");
            try
            {
                DConfiguration.SetValues(file);
            }
            catch (Exception e) when (e is InvalidDataException or IOException)
            {
                Console.Error.WriteLine($"Settings not imported: {e.Message}");
                return 1;
            }
            Console.WriteLine($"Settings imported from {file} into {LegacySettings.Global.Describe()} and {LegacySettings.User.Describe()}");
            return 0;
        }
        if (cmd.ParamExists("setting"))
        {
            var name = cmd.GetParamString("setting");
            if (!DefaultWellKnownSettingsProvider.Instance.TryGetWellKnownSetting(name, out var setting))
            {
                Console.Error.WriteLine($"Unknown setting {name}");
                return 1;
            }
            Console.WriteLine($"{setting.Name}={setting.Info.GetValue(null)}");
            return 0;
        }

        if (cmd.ParamExists("dbversion"))
        {
            var version = DbUtil.GetMaxDbVersion();
            Console.WriteLine($"DbVersion={version}");
            Console.WriteLine($"MinAppVersion={DbUtil.GetMinAppVersion()}");
            var given = cmd.GetParamString("dbversion");
            Console.WriteLine($"UpdatesVorhanden={DbUtil.UpdatesVorhanden(given == "" ? version : new Version(given))}");
            Console.WriteLine("Open sessions:");
            Console.Write(SessionStatusLogger.Dump(openOnly: true));
            return 0;
        }
        if (cmd.ParamExists("newid"))
        {
            Console.WriteLine(DbUtil.LegacyIdProvider.NewId(DbUtil.DatabaseHelper.SessionFactory, cmd.GetParamString("newid")));
            return 0;
        }
        if (cmd.ParamExists("sql"))
        {
            using var con = new DDbConnection();
            if (!con.Connect(0))
            {
                Console.Error.WriteLine("No connection to the database");
                return 1;
            }
            Console.WriteLine(con.ExecuteQueryString(cmd.GetParamString("sql")));
            return 0;
        }

        Console.Error.WriteLine("Unknown command. Use /help.");
        return 1;
    }

    /// <summary>
    /// Sets up what the program's classes expect before any job runs: the defaults of the settings
    /// for the environment from the command line (/environment:Test), and the configuration: the
    /// global and the user's settings store over these defaults, overlaid by the file config.json;
    /// NHibernate's logging through NLog, and the services (the database) in DSystem.ServiceProvider.
    /// </summary>
    public static void SetUp(string[] args, string configFile)
    {
        LegacyInitialization.DefaultConfiguration = DOffice.CreateDefaultConfiguration(DOffice.GetOfficeEnvironment(args, null));
        LegacyInitialization.SetConfiguration(new ConfigurationBuilder()
            .AddConfiguration(LegacyInitialization.DefaultConfiguration)
            .AddLegacySettings()
            .AddJsonFile(configFile, optional: true, reloadOnChange: false)
            .Build());

        NHibernateLogger.SetLoggersFactory(new NLogFactory());
        var services = new ServiceCollection()
            .AddDatabase();
        DSystem.ServiceProvider = services.BuildServiceProvider();
    }

    private static string Describe(this ISettingsDatabase database) => database.TryGetFileName(out var file) ? file : "(no file)";

    private static void PrintUsage()
    {
        Console.WriteLine("Usage: Backend.exe /command[:value] ...");
        Console.WriteLine("  /help                     this text");
        Console.WriteLine("  /import:<file>            import a settings file into the global and the user's settings");
        Console.WriteLine("  /setting:<name>           print the value of a setting (e.g. SysDbType)");
        Console.WriteLine("  /dbversion[:<version>]    print the database's version, the lowest program version for it, and whether\n"
                        + "                            updates other than <version> are missing; then the sessions still open");
        Console.WriteLine("  /newid:<table>            take the next ID of a table whose IDs the program assigns");
        Console.WriteLine("  /sql:<statement>          run a statement on the database and print the first value it returns");
        Console.WriteLine("  /environment:<name>       with any command: Production, Test, itsgTestPortal or Development,\n"
                        + "                            unless config.json names an Environment");
    }
}
