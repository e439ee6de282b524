/*
 * Keeps the receiving offices' certificates as rows of EveAnnahmeAgv, opening its own NHibernate
 * session from the injected database for each call, and keeps the time of the last download as a
 * global setting. CheckStatus reads every row back as a certificate, and Set replaces all rows at
 * once. SetLastUpdate only writes the time, so callers record a download separately from storing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Eve.Crypt;
using NHibernate.Linq;
using Quanedex.AppConfiguration;
using Quanedex.Common;
using Quanedex.Common.Database;
using Quanedex.Entities;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    /// <summary>
    /// The receiving offices' certificates in the table EVEANNAHMEAGV; the time of the last download
    /// is kept in the global settings.
    /// </summary>
    public class DefaultReceiverCertificatesStore : IReceiverCertificatesStore
    {
        private const string SettingsPath = "/eve";
        private const string LastUpdateKey = "ReceiverCertificatesUpdated";

        private readonly IDatabase _database;

        public DefaultReceiverCertificatesStore(IDatabase database)
        {
            _database = database;
        }

        /// <summary>Okay while at least one stored certificate is valid at the given time.</summary>
        public ReceiverCertificateStatus CheckStatus(DateTime utcNow)
        {
            using (var session = _database.SessionFactory.OpenSession())
            {
                // X509Certificate2 gives NotBefore and NotAfter in local time, so the UTC time is
                // converted before comparing. An empty table gives
                // MissingValidReceiverOfficeCertificate, and the lookup-table status is never
                // returned here.
                var now = utcNow.ToLocalTime();
                var valid = session.Query<EveAnnahmeAgv>().ToList()
                    .Select(x => x.GetCert())
                    .Any(x => x.NotBefore <= now && now <= x.NotAfter);
                return valid ? ReceiverCertificateStatus.Okay : ReceiverCertificateStatus.MissingValidReceiverOfficeCertificate;
            }
        }

        /// <summary>Replaces the stored certificates.</summary>
        public void Set(IEnumerable<X509Certificate2> certificates)
        {
            using (var session = _database.SessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // Deleting and saving share one transaction, so a failure before Commit commits
                // nothing; an empty sequence leaves the table empty.
                foreach (var old in session.Query<EveAnnahmeAgv>().ToList())
                    session.Delete(old);
                foreach (var certificate in certificates)
                    session.Save(new EveAnnahmeAgv { AgvCert = BitConverter.ToString(certificate.RawData).Replace("-", "") });
                transaction.Commit();
            }
        }

        public void SetLastUpdate(DateTime utcNow)
        {
            DConfiguration.SetValue(LegacySettings.Global, SettingsPath, LastUpdateKey, utcNow);
        }
    }
}
