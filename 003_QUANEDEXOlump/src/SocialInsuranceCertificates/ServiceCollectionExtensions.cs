/*
 * Registers the certificate services as singletons. DefaultSenderCertificates is registered once,
 * and ISenderCertificates and ISenderCertificateStore resolve through factories to that same
 * instance; IReceiverCertificates likewise resolves to the IReceiverCertificatesStore instance.
 * The request store needs the sender information accessor, and the request manager needs the
 * request store.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>The certificate services of the senders and the receiving offices.</summary>
        public static IServiceCollection AddSocialInsuranceCertificates(this IServiceCollection services)
        {
            return services
                .AddSingleton<ISenderInformationAccessor, DefaultSenderInformationAccessor>()
                .AddSingleton<DefaultSenderCertificates>()
                .AddSingleton<ISenderCertificates>(x => x.GetRequiredService<DefaultSenderCertificates>())
                .AddSingleton<ISenderCertificateStore>(x => x.GetRequiredService<DefaultSenderCertificates>())
                .AddSingleton<ISenderCertificateRequestStore, DefaultSenderCertificateRequestStore>()
                .AddSingleton<ISenderCertificateRequestManager, DefaultSenderCertificateRequestManager>()
                .AddSingleton<IReceiverCertificatesStore, DefaultReceiverCertificatesStore>()
                .AddSingleton<IReceiverCertificates>(x => x.GetRequiredService<IReceiverCertificatesStore>())
                .AddSingleton<IReceiverCertificateDownloader, DefaultReceiverCertificateDownloader>();
        }
    }
}
