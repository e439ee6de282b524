using System;
using System.IO;
using System.Windows;
using Eve.EveServices;
using Eve.Uebertragung.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Common.Logging;
using Quanedex.Global;
using Quanedex.Oluemp.KomServer;
using Quanedex.Oluemp.KomServer.Extra14.Gkv;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;

namespace QUANEDEX.Olump
{
    /// <summary>
    /// The WPF program's start: sets up the settings, the logging and the services as the console
    /// start does, then opens the main window.
    /// </summary>
    public class Start : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            SetUp(args, Path.Combine(DSystem.AppDir, "config.json"));
            new Start().Run(new AppWindow());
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
                .AddSocialInsuranceCertificates();
            services.AddSingleton<IConfiguration>(LegacyInitialization.Configuration);
            services.AddSingleton<ITransferProcedureFilterFactory, DefaultTransferProcedureFilterFactory>();
            services.AddSingleton<ITenantAccessor, DefaultTenantAccessor>();
            services.AddSingleton<IOstcCertificatesAccessor, DefaultOstcCertificatesAccessor>();
            services.AddScoped(sp => sp.GetRequiredService<IOstcCertificatesAccessor>().GetOstcCertificates());
            services.AddSingleton<GkvKomServer>();
            DSystem.ServiceProvider = services.BuildServiceProvider();
        }
    }
}
