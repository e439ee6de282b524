/*
 * Builds the OSTC certificate set for the current tenant on each call: it opens a new session,
 * reads the tenant's Absender, and wraps an OstcCertStore over both in OstcCertificates. The
 * session is disposed when the method returns.
 */
#nullable enable
using Quanedex.Global;
using Quanedex.Oluemp.KomServer;
using NHibernate;

namespace Eve.EveServices
{
    public class DefaultOstcCertificatesAccessor : IOstcCertificatesAccessor
    {
        private readonly ISessionFactory _sessionFactory;
        private readonly ITenantAccessor _tenantAccessor;

        public DefaultOstcCertificatesAccessor(ISessionFactory sessionFactory, ITenantAccessor tenantAccessor)
        {
            _sessionFactory = sessionFactory;
            _tenantAccessor = tenantAccessor;
        }

        public IOstcCertificates GetOstcCertificates()
        {
            using var session = _sessionFactory.OpenSession();

            var absenderOnlineversand = _tenantAccessor.GetTenant(session).Absender;

            return new Crypt.OstcCertificates(new OstcCertStore(session, absenderOnlineversand));
        }
    }
}
