using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Eve;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Quanedex.Common.OSTC;
using Quanedex.Common.OSTC.V2_5;
using Xunit;

namespace Backend.Tests.Ostc;

public class OstcClientTests
{
    private sealed class NoCertificates : IOstcCertStore
    {
        public X509Certificate2 GetSenderCertificate(SenderId senderId) => null;
    }

    private static OSTCClient NewClient() =>
        new OSTCClient(new NoCertificates(), ServerType.Test, OstcConfig.CredentialsV2_5, OSTCClientInfo.Default);

    private static OSTCSentApplication NewApplication(string betriebsnummer)
    {
        var p10 = OstcTestServer.NewRequest(betriebsnummer);
        var application = new OSTCSentApplication { SenderId = SenderId.FromId(betriebsnummer), CertificateRequest = p10 };
        // As the page recomputes it before a repeated order.
        application.Hash = OSTCUtils.CalculatePublicKeyHash((RsaKeyParameters)new Pkcs10CertificationRequest(p10).GetPublicKey());
        return application;
    }

    [Fact]
    public async Task Download_BeforeTheCertificateIsIssued_IsInBearbeitung()
    {
        using var server = new OstcTestServer(holding: true);
        var client = NewClient();
        var application = NewApplication("12345678");
        await client.OrderApplication(application);
        Assert.NotNull(application.OrderId);

        var ex = await Assert.ThrowsAsync<OSTCException>(() => client.DownloadCertificate(application));
        Assert.True(ex.IstZertifikatInBearbeitung);
    }

    [Fact]
    public async Task Order_WithAHashOfAnotherKey_IsRefused()
    {
        using var server = new OstcTestServer();
        var application = NewApplication("12345678");
        var generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
        generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 512));
        application.Hash = OSTCUtils.GetSha256HashCodeFromP10(OstcTestServer.NewRequest("12345678", generator.GenerateKeyPair()));

        var ex = await Assert.ThrowsAsync<OSTCException>(() => NewClient().OrderApplication(application));
        Assert.False(ex.IstZertifikatInBearbeitung);
        Assert.Null(application.OrderId);
    }

    [Fact]
    public async Task Download_OfAnUnknownOrder_IsRefused()
    {
        using var server = new OstcTestServer();
        var application = NewApplication("12345678");
        application.OrderId = "TC1";

        var ex = await Assert.ThrowsAsync<OSTCException>(() => NewClient().DownloadCertificate(application));
        Assert.Equal("AuftragUnbekannt", ex.ErrorCode);
    }
}
