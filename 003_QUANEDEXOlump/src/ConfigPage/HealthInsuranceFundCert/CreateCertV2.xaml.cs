using System;
using System.IO;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Eve.Crypt;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Quanedex.Common;
using Quanedex.Common.OSTC;
using Quanedex.Common.OSTC.V2_5;
using Quanedex.Communication;
using Quanedex.Entities;
using Quanedex.SocialInsurance.SocialInsuranceCertificates;

namespace QUANEDEX.Olump.ConfigPage.HealthInsuranceFundCert
{
    /// <summary>
    /// The application for an ITSG certificate of the current sender: creates a key pair and a
    /// PKCS#10 request, orders the certificate at the trust centre (OSTC) and keeps the application
    /// as pending, with its backup Antrag.json, until the certificate is fetched.
    /// </summary>
    public partial class CreateCertV2 : Window
    {
        private const int KeySize = 4096;

        private readonly ISenderInformationAccessor _senderInformationAccessor = DSystem.ServiceProvider.GetRequiredService<ISenderInformationAccessor>();
        private readonly ISenderCertificateStore _certStore = DSystem.ServiceProvider.GetRequiredService<ISenderCertificateStore>();
        private readonly IReceiverCertificates _receiverCertificates = DSystem.ServiceProvider.GetRequiredService<IReceiverCertificates>();
        private readonly ISenderCertificateRequestStore _certRequestStore = DSystem.ServiceProvider.GetRequiredService<ISenderCertificateRequestStore>();
        private readonly AbsenderOnlineversand _sender;

        public CreateCertV2()
        {
            InitializeComponent();
            Title = Properties.Resources.AppTitle + " - Zertifikat beantragen";
            var senderInformation = _senderInformationAccessor.Load();
            _sender = senderInformation.Sender;
            if (!senderInformation.IsInitialized)
            {
                Betriebsnummer.Text = "Der Absender ist nicht eingerichtet (keine Betriebsnummer).";
                BtnOrder.IsEnabled = false;
                return;
            }

            Betriebsnummer.Text = "Betriebsnummer: " + _sender.Betriebsnummer;
            Firma.Text = _sender.Name1;
            Ansprechpartner.Text = _sender.Ansprechpartner;
        }

        private async void BtnOrderClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Firma.Text) || string.IsNullOrWhiteSpace(Ansprechpartner.Text))
            {
                MessageBox.Show(this, "Bitte geben Sie Firma und Ansprechpartner an.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (Password.Password.Length == 0 || Password.Password != PasswordRepeat.Password)
            {
                MessageBox.Show(this, "Das Zertifikatspasswort ist leer oder stimmt nicht mit der Wiederholung überein.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            IsEnabled = false;
            try
            {
                SenderCertificateRequest request;
                using (new Utils.WaitCursor())
                {
                    request = await OrderAsync(Firma.Text.Trim(), Ansprechpartner.Text.Trim(), Password.SecurePassword);
                }

                MessageBox.Show(this,
                    $"Der Zertifikatsantrag {request.RawOrderId} wurde gestellt.\n\nHashwert des Schlüssels (zum Vergleich mit dem Trust Center):\n{request.RequestId}\n\n" +
                    $"Eine Sicherung des Antrags liegt in {DefaultSenderCertificateRequestManager.DefaultBackupPath}.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Der Zertifikatsantrag ist fehlgeschlagen:\n{ex.Message}", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Creates the key pair and the request (subject C=DE, O=company, OU=BN+Betriebsnummer,
        /// CN=contact), orders it at the trust centre and stores it as pending with the order number.
        /// </summary>
        private async Task<SenderCertificateRequest> OrderAsync(string firma, string ansprechpartner, SecureString password)
        {
            var random = new SecureRandom();
            var keys = await Task.Run(() =>
            {
                var generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(random, KeySize));
                return generator.GenerateKeyPair();
            });

            var subject = new X509Name($"C=DE, O={firma}, OU=BN{_sender.Betriebsnummer}, CN={ansprechpartner}");
            var p10 = new Pkcs10CertificationRequest("SHA256WITHRSA", subject, keys.Public, null, keys.Private).GetEncoded();

            var pem = new StringWriter();
            var pemWriter = new PemWriter(pem);
            pemWriter.WriteObject(keys.Private, "des-ede3-cbc", CertStoreDatabase.ToString(password).ToCharArray(), random);
            pemWriter.Writer.Flush();

            var sentApplication = new OSTCSentApplication
            {
                SenderId = SenderId.FromId(_sender.Betriebsnummer),
                CertificateRequest = p10,
                Hash = OSTCUtils.CalculatePublicKeyHash((RsaKeyParameters)keys.Public)
            };
            var client = new OSTCClient(new DefaultOstcCertStore(_senderInformationAccessor, _certStore, _receiverCertificates),
                DConfiguration.SysOstcTest ? ServerType.Test : ServerType.Production, Eve.OstcConfig.CredentialsV2_5, OSTCClientInfo.Default)
            {
                Proxy = ProxyConfiguration.CreateProxy()
            };
            await client.OrderApplication(sentApplication);

            return _certRequestStore.AddPending(new SenderCertificateApplication
            {
                Betriebsnummer = _sender.Betriebsnummer,
                OrderId = sentApplication.OrderId,
                CertificateRequest = p10,
                PrivateKey = Encoding.ASCII.GetBytes(pem.ToString()),
                Password = CertStoreDatabase.EncryptPassword(password)
            });
        }
    }
}
