using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Quanedex.AppConfiguration;
using Quanedex.Common.Initialization;
using Quanedex.Global;
using Quanedex.LegacyConfiguration;

namespace Quanedex.Common
{
    /// <summary>
    /// The program as a whole: product, current company, environment, folders and the search for
    /// program files.
    /// </summary>
    public static class DOffice
    {
        public enum CompanyType
        {
            Quanedex,
            Talrotor,
        }

        private static int? _companyId;
        private static PathSearcher? _pathSearcher;

        /// <summary>
        /// The current company (Mandant); at first the one last chosen by the user.
        /// </summary>
        public static int CompanyId => _companyId ??= DConfiguration.SysCurrentCompanyId;

        public static int MandantId => CompanyId;

        /// <summary>
        /// Changes the current company; with <paramref name="remember"/> it is also stored as the
        /// user's current company.
        /// </summary>
        public static void SetCompanyId(int companyId, bool remember)
        {
            _companyId = companyId;
            if (remember)
                DConfiguration.SysCurrentCompanyId = companyId;
        }

        public static CompanyType Company => DConfiguration.SysOfficeVariant == DOfficeVariant.TalrotorLohn ? CompanyType.Talrotor : CompanyType.Quanedex;

        public static string? Product => Company == CompanyType.Talrotor ? "TALROTOR Lohn" : "QUANEDEX Office";

        public static string ProductTitle => Product!;

        public static string MainTitle => Product!;

        /// <summary>
        /// The main window of a front end, the owner of its dialogs; null in the back end.
        /// </summary>
        public static IWin32Window? MainWindow { get; set; }

        /// <summary>
        /// The database folder below the configuration folder, where a moved configuration folder
        /// takes it along.
        /// </summary>
        public static string DefaultDbDir => DFile.AddDirSeparator(Path.Combine(DConfiguration.SysConfigDir, "Datenbank"));

        public static IPathSearcher PathSearcher => _pathSearcher ??= new PathSearcher();

        public static string? FindPathFor(string relativeFile) => PathSearcher.FindPathFor(relativeFile);

        /// <summary>
        /// True when the program runs from a build output folder (bin) instead of an installation.
        /// </summary>
        public static bool IsDevelopmentFolder()
        {
            var paths = DefaultPaths.Instance;
            return !string.Equals(paths.DevelopConfigIniDirectory.FullName, paths.StartApplicationDirectory.FullName, StringComparison.OrdinalIgnoreCase);
        }

        public static void EnsurePathExists(string dir)
        {
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Deletes the user's local copy of the client database, which is built again from the
        /// current database on the next start.
        /// </summary>
        public static void DeleteClientMdb()
        {
            var file = Path.Combine(SettingsConfiguration.UserSettingsDirectory, "client.mdb");
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// The environment from the command line (/environment:Test), else from the configuration
        /// (Environment), else Production.
        /// </summary>
        public static OfficeEnvironment GetOfficeEnvironment(string[] args, IConfiguration? configuration)
        {
            var value = new DCmdLine(args).GetParamString("environment");
            if (string.IsNullOrEmpty(value))
                value = configuration?["Environment"];
            return Enum.TryParse<OfficeEnvironment>(value, true, out var environment) ? environment : OfficeEnvironment.Production;
        }

        /// <summary>
        /// The configuration that gives the defaults of the settings for an environment.
        /// </summary>
        public static IConfiguration CreateDefaultConfiguration(OfficeEnvironment environment)
        {
            return new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Environment"] = environment.ToString() })
                .Build();
        }

        /// <summary>
        /// Drops what was derived from the previous configuration: the current company and the
        /// path searcher.
        /// </summary>
        public static void ApplyConfiguration(IConfigurationRoot configuration)
        {
            _companyId = null;
            _pathSearcher = null;
        }
    }
}
