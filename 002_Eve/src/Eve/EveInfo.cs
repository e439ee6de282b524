/*
 * Reports whether online transmission is configured, from a database session and the sender
 * record. Each answer is computed on first read and cached in a field. Reset drops the settings
 * and company-number caches, so that the next read queries again.
 */
using System;
using System.Linq;
using Quanedex.Entities;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;

namespace Eve
{
    public class EveInfo
    {
        #region Constructors and Destructors

        public EveInfo(ISession session, AbsenderOnlineversand absender)
        {
            _absender = absender;
            _session = session;
        }

        #endregion

        #region public

        #region Methods

        /// <summary>
        /// Does not clear the receiving-office certificate cache, so that status stays fixed for
        /// the life of this instance.
        /// </summary>
        public void Reset()
        {
            _hasSettings = null;
            _standardCompanyNumberSet = false;
        }

        #endregion

        #region Properties

        public bool HasTransferSettings
        {
            get
            {
                // Runs the Any query against EveSettings only once, and again only after Reset.
                if (!_hasSettings.HasValue)
                {
                    _hasSettings = _session.Query<EveSettings>().Any();
                }

                return _hasSettings.Value;
            }
        }

        private bool GetIsReceivingOfficesTooOld()
        {
            // Resolves the receiver certificate store from the global service provider and checks
            // it against the current UTC time.
            var status = Quanedex.Common.DSystem.ServiceProvider.GetRequiredService<Quanedex.SocialInsurance.SocialInsuranceCertificates.IReceiverCertificatesStore>()
                .CheckStatus(DateTime.UtcNow);

            // Only two statuses count as too old, a missing valid receiving-office certificate and
            // missing offline lookup tables; every other status returns false.
            return status == Quanedex.SocialInsurance.SocialInsuranceCertificates.ReceiverCertificateStatus.MissingValidReceiverOfficeCertificate
                || status == Quanedex.SocialInsurance.SocialInsuranceCertificates.ReceiverCertificateStatus.MissingOfflineSocialInsuranceLookupTables;
        }

        public bool IsReceivingOfficeCertificateTooOld
        {
            get
            {
                // GetValueOrDefault gives false until the first check has stored a real result.
                var result = _isReceivingOfficeCertificateTooOld.GetValueOrDefault();
                if (!_isReceivingOfficeCertificateTooOld.HasValue)
                {
                    result = GetIsReceivingOfficesTooOld();
                    _isReceivingOfficeCertificateTooOld = result;
                    return result;
                }
                return result;
            }
        }

        /// <summary>
        /// Both a non-blank company number and at least one transfer settings row are required.
        /// </summary>
        public bool IsConfigurationComplete => !string.IsNullOrWhiteSpace(StandardCompanyNumber) && HasTransferSettings;

        public string StandardCompanyNumber
        {
            get
            {
                if (!_standardCompanyNumberSet)
                {
                    // A null sender and an empty Betriebsnummer both give null, and the separate
                    // flag caches that null as well.
                    _standardCompanyNumber = _absender == null ? null : string.IsNullOrEmpty(_absender.Betriebsnummer) ? null : _absender.Betriebsnummer;
                    _standardCompanyNumberSet = true;
                }

                return _standardCompanyNumber;
            }
        }

        #endregion

        #endregion

        #region Fields

        private readonly ISession _session;
        private readonly AbsenderOnlineversand _absender;
        private bool? _hasSettings;
        private bool? _isReceivingOfficeCertificateTooOld;

        private bool _standardCompanyNumberSet;
        private string _standardCompanyNumber;

        #endregion
    }
}
