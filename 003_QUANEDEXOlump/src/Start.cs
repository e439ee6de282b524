using System;
using System.IO;
using System.Windows;
using Eve.EveServices;
using Eve.Uebertragung.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;
using NodaTime;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Common.License;
using Quanedex.Common.Logging;
using Quanedex.Global;
using Quanedex.Global.TaskScheduler;
using Quanedex.LicenseInformation;
using Quanedex.Oluemp.KomServer;
using Quanedex.Oluemp.KomServer.Extra14.Gkv;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;
using QUANEDEX.Olump.ConfigPage;

namespace QUANEDEX.Olump
{
    /// <summary>
    /// The WPF program's start: sets up the settings, the logging, the services and the migration
    /// status as the console start does, then opens the main window with the certificate page.
    /// </summary>
    public class Start : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            SetUp(args, Path.Combine(DSystem.AppDir, "config.json"));
            using (var session = DbUtil.DatabaseHelper.SessionFactory.OpenSession())
                DMigration.InitializeMigrationStatus(session);
            new Start().Run(CreateMainWindow());
        }

        /// <summary>
        /// The defaults of the settings for the environment from the command line, the global and
        /// the user's settings store overlaid by config.json, NHibernate's logging through NLog and
        /// the services in DSystem.ServiceProvider.
        /// </summary>
        private static void SetUp(string[] args, string configFile)
        {
            LegacyInitialization.DefaultConfiguration = DOffice.CreateDefaultConfiguration(DOffice.GetOfficeEnvironment(args, null));
            LegacyInitialization.SetConfiguration(new ConfigurationBuilder()
                .AddConfiguration(LegacyInitialization.DefaultConfiguration)
                .AddLegacySettings()
                .AddJsonFile(configFile, optional: true, reloadOnChange: false)
                .Build());

            NHibernateLogger.SetLoggersFactory(new NLogFactory());
            var services = new ServiceCollection()
                .AddDatabase()
                .AddSocialInsuranceCertificates()
                .AddSingleton<IClock>(SystemClock.Instance)
                .AddSingleton<ILicenseQueryFactory, LicenseQueryFactory>()
                .AddSingleton<ILicenseDataStore, DefaultLicenseDataStore>()
                .AddSingleton<BackgroundTaskScheduler>();
            services.AddSingleton<IConfiguration>(_ => LegacyInitialization.Configuration);
            services.AddSingleton<ITransferProcedureFilterFactory, DefaultTransferProcedureFilterFactory>();
            services.AddSingleton<ITenantAccessor, DefaultTenantAccessor>();
            services.AddSingleton<IOstcCertificatesAccessor, DefaultOstcCertificatesAccessor>();
            services.AddScoped(sp => sp.GetRequiredService<IOstcCertificatesAccessor>().GetOstcCertificates());
            services.AddSingleton<GkvKomServer>();
            DSystem.ServiceProvider = services.BuildServiceProvider();
        }

        /// <summary>
        /// The main window with the certificate page for the sender of the current Mandant.
        /// </summary>
        private static AppWindow CreateMainWindow()
        {
            var sender = DSystem.ServiceProvider.GetRequiredService<ISenderInformationAccessor>().Load().Sender;
            var config = new ConfigData { Absender = sender, CurrentCompanyName = sender?.Name1 };
            return new AppWindow
            {
                Title = Olump.Properties.Resources.AppTitle,
                Content = new Krankenkassen(false) { DataContext = config }
            };
        }
    }
}
