using System;
using System.Net;
using System.Net.Sockets;
using Eve;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using TrustCentre;

namespace Backend.Tests.Ostc;

/// <summary>
/// Points the OSTC client at the trust-centre stand-in on a free loopback port. The stand-ins are
/// started once per test run, as making their keys takes time.
/// </summary>
internal static class OstcTestServer
{
    private static readonly Lazy<TrustCentreServer> Issuing = new Lazy<TrustCentreServer>(() => StartServer(0));
    private static readonly Lazy<TrustCentreServer> Holding = new Lazy<TrustCentreServer>(() => StartServer(3600));
    private static readonly Lazy<AsymmetricCipherKeyPair> Key = new Lazy<AsymmetricCipherKeyPair>(() =>
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
        return generator.GenerateKeyPair();
    });

    /// <summary>Points the settings in use at the stand-in.</summary>
    /// <param name="holding">whether the stand-in holds first applications "in Bearbeitung"</param>
    public static void PointAt(bool holding)
    {
        OstcConfig.ProductionUri = OstcConfig.TestUri = (holding ? Holding : Issuing).Value.Prefix;
    }

    private static TrustCentreServer StartServer(int holdSeconds)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new TrustCentreServer(port, TimeSpan.FromSeconds(holdSeconds), new[] { "19878051", "66667777" });
        server.Start();
        return server;
    }

    /// <summary>
    /// A PKCS#10 request for a sender, as the application wizard makes it. Each call gives a new
    /// request; the key comes from <paramref name="key"/> or is the one test key.
    /// </summary>
    public static byte[] NewRequest(string betriebsnummer, AsymmetricCipherKeyPair? key = null)
    {
        key ??= Key.Value;
        return new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name($"C=DE, O=Firma, OU=BN{betriebsnummer}, CN=Firma"), key.Public, null, key.Private).GetEncoded();
    }
}
