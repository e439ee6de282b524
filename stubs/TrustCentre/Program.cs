// Stand-in for the ITSG trust centre's online service (OSTC) and its download of the receiving
// offices' certificates. It listens on http://127.0.0.1:<port>/ostc/, takes certificate
// applications (PKCS#10), issues the certificates with its own test CA (made anew at each start),
// hands them out to the applicant, and serves the receiving offices' certificates, also issued by
// that CA.
//
//   TrustCentre.exe /port:8091 [/bearbeitung:seconds] [/annahmestellen:19878051,66667777]
//
// /bearbeitung holds a first application "in Bearbeitung" for that long (as until the applicant's
// registration is through); a follow-up application, sent with a current certificate of this CA,
// is issued at once.
//
// The program's settings /ostc/ProductionUri and /ostc/TestUri have no default; set both to
// http://127.0.0.1:<port>/ostc/, e.g. with Backend.exe /import:<file> and a file holding the
// section [/ostc] with the lines ProductionUri=<address> and TestUri=<address>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace TrustCentre
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8091;
            var hold = TimeSpan.Zero;
            var offices = new[] { "19878051", "66667777" };
            foreach (var arg in args)
            {
                var parts = arg.TrimStart('/', '-').Split(new[] { ':' }, 2);
                switch (parts[0].ToLowerInvariant())
                {
                    case "port": port = int.Parse(parts[1]); break;
                    case "bearbeitung": hold = TimeSpan.FromSeconds(int.Parse(parts[1])); break;
                    case "annahmestellen": offices = parts[1].Split(','); break;
                    default:
                        Console.Error.WriteLine("Usage: TrustCentre.exe /port:N [/bearbeitung:seconds] [/annahmestellen:bn,bn]");
                        return 1;
                }
            }

            using (var server = new TrustCentreServer(port, hold, offices))
            {
                server.Start();
                Console.WriteLine($"Trust centre listening on {server.Prefix}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }

    public sealed class TrustCentreServer : IDisposable
    {
        private const string Signature = "SHA256WITHRSA";

        private readonly HttpListener _listener = new HttpListener();
        private readonly TimeSpan _hold;
        private readonly SecureRandom _random = new SecureRandom();
        private readonly AsymmetricCipherKeyPair _caKey;
        private readonly X509Certificate _caCert;
        private readonly string _receiverList;
        private readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>();
        private int _nextOrder = 1000;
        private long _nextSerial = 2;

        public TrustCentreServer(int port, TimeSpan hold, IEnumerable<string> receiverOffices)
        {
            Prefix = $"http://127.0.0.1:{port}/ostc/";
            _hold = hold;
            _caKey = NewKeyPair();
            var caName = new X509Name("C=DE, O=Trust Centre Stand-in, CN=Test CA");
            _caCert = Issue(caName, caName, _caKey.Public, DateTime.UtcNow.AddYears(5));

            // The receiving offices' certificates as PEM, one after the other. They share one key,
            // as the stand-in never decrypts for them.
            var list = new StringBuilder();
            var receiverKey = NewKeyPair();
            foreach (var bn in receiverOffices)
            {
                var cert = Issue(_caCert.SubjectDN, new X509Name($"C=DE, O=Annahmestelle {bn}, OU=BN{bn}, CN=Annahmestelle {bn}"),
                    receiverKey.Public, DateTime.UtcNow.AddYears(1));
                list.AppendLine("-----BEGIN CERTIFICATE-----")
                    .AppendLine(Convert.ToBase64String(cert.GetEncoded(), Base64FormattingOptions.InsertLineBreaks))
                    .AppendLine("-----END CERTIFICATE-----");
            }
            _receiverList = list.ToString();
            _listener.Prefixes.Add(Prefix);
        }

        public string Prefix { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.Substring("/ostc/".Length);
                if (context.Request.HttpMethod == "GET" && path == "annahmestellen/sha256")
                {
                    Write(response, 200, Encoding.ASCII.GetBytes(_receiverList), "text/plain");
                    return;
                }

                var request = (Order)new DataContractJsonSerializer(typeof(Order)).ReadObject(context.Request.InputStream);
                lock (_orders)
                {
                    if (context.Request.HttpMethod == "POST" && path == "antrag")
                        WriteJson(response, 200, TakeOrder(request));
                    else if (context.Request.HttpMethod == "POST" && path == "zertifikat")
                        WriteJson(response, 200, HandOut(request));
                    else
                        WriteJson(response, 404, new Answer { ErrorCode = "Unbekannt", Message = "Unbekannte Anfrage." });
                }
            }
            catch (Refusal refusal)
            {
                WriteJson(response, refusal.Status, new Answer { ErrorCode = refusal.ErrorCode, Message = refusal.Message });
            }
            catch (Exception ex)
            {
                WriteJson(response, 400, new Answer { ErrorCode = "Fehlerhaft", Message = ex.Message });
            }
        }

        private Answer TakeOrder(Order order)
        {
            var csr = new Pkcs10CertificationRequest(Convert.FromBase64String(order.CertificateRequest ?? ""));
            if (!csr.Verify())
                throw new Refusal(400, "SignaturFalsch", "Die Signatur des Antrags ist ungültig.");
            if (KeyHash(csr.GetPublicKey()) != order.Hash)
                throw new Refusal(400, "HashFalsch", "Der Hashwert passt nicht zum öffentlichen Schlüssel des Antrags.");
            var subject = csr.GetCertificationRequestInfo().Subject;
            if (!subject.GetValueList(X509Name.OU).Contains("BN" + order.SenderId))
                throw new Refusal(400, "BetriebsnummerFalsch", $"Der Antrag ist nicht für die Betriebsnummer {order.SenderId} gestellt.");

            var orderId = order.OrderId ?? "TC" + _nextOrder++;
            _orders[orderId] = new Order
            {
                OrderId = orderId,
                SenderId = order.SenderId,
                CertificateRequest = order.CertificateRequest,
                Hash = order.Hash,
                ReadyAt = IsCurrentCertificate(order.CurrentCertificate, order.SenderId) ? DateTime.UtcNow : DateTime.UtcNow + _hold
            };
            return new Answer { OrderId = orderId };
        }

        private bool IsCurrentCertificate(string certificate, string senderId)
        {
            if (certificate == null)
                return false;
            var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certificate));
            try
            {
                cert.Verify(_caCert.GetPublicKey());
                cert.CheckValidity();
            }
            catch (Exception)
            {
                return false;
            }
            return cert.SubjectDN.GetValueList(X509Name.OU).Contains("BN" + senderId);
        }

        private Answer HandOut(Order request)
        {
            if (request.OrderId == null || !_orders.TryGetValue(request.OrderId, out var order) || order.SenderId != request.SenderId)
                throw new Refusal(404, "AuftragUnbekannt", $"Der Auftrag {request.OrderId} ist nicht bekannt.");
            if (order.Hash != request.Hash)
                throw new Refusal(400, "HashFalsch", "Der Hashwert passt nicht zum Auftrag.");
            if (DateTime.UtcNow < order.ReadyAt)
                throw new Refusal(409, "InBearbeitung", "Der Auftrag ist in Bearbeitung.");

            if (order.Certificate == null)
            {
                var csr = new Pkcs10CertificationRequest(Convert.FromBase64String(order.CertificateRequest));
                var cert = Issue(_caCert.SubjectDN, csr.GetCertificationRequestInfo().Subject, csr.GetPublicKey(), DateTime.UtcNow.AddYears(1));
                order.Certificate = Convert.ToBase64String(cert.GetEncoded());
            }
            return new Answer { Certificate = order.Certificate, Chain = Convert.ToBase64String(_caCert.GetEncoded()) };
        }

        private static string KeyHash(AsymmetricKeyParameter publicKey)
        {
            var keyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);
            return Hex.ToHexString(DigestUtilities.CalculateDigest("SHA-256", keyInfo.GetDerEncoded())).ToUpperInvariant();
        }

        private AsymmetricCipherKeyPair NewKeyPair()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(_random, 2048));
            return generator.GenerateKeyPair();
        }

        private X509Certificate Issue(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey, DateTime notAfter)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(Interlocked.Increment(ref _nextSerial)));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddHours(-1));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey);
            return generator.Generate(new Asn1SignatureFactory(Signature, _caKey.Private, _random));
        }

        private static void WriteJson(HttpListenerResponse response, int status, Answer answer)
        {
            var body = new MemoryStream();
            new DataContractJsonSerializer(typeof(Answer)).WriteObject(body, answer);
            Write(response, status, body.ToArray(), "application/json");
        }

        private static void Write(HttpListenerResponse response, int status, byte[] body, string contentType)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private sealed class Refusal : Exception
        {
            public Refusal(int status, string errorCode, string message) : base(message)
            {
                Status = status;
                ErrorCode = errorCode;
            }

            public int Status { get; }
            public string ErrorCode { get; }
        }

        [DataContract]
        private sealed class Order
        {
            [DataMember(Name = "auftragsnummer")] public string OrderId;
            [DataMember(Name = "betriebsnummer")] public string SenderId;
            [DataMember(Name = "antrag")] public string CertificateRequest;
            [DataMember(Name = "hash")] public string Hash;
            [DataMember(Name = "zertifikat")] public string CurrentCertificate;
            public DateTime ReadyAt;
            public string Certificate;
        }

        [DataContract]
        private sealed class Answer
        {
            [DataMember(Name = "auftragsnummer", EmitDefaultValue = false)] public string OrderId;
            [DataMember(Name = "zertifikat", EmitDefaultValue = false)] public string Certificate;
            [DataMember(Name = "kette", EmitDefaultValue = false)] public string Chain;
            [DataMember(Name = "fehlercode", EmitDefaultValue = false)] public string ErrorCode;
            [DataMember(Name = "meldung", EmitDefaultValue = false)] public string Message;
        }
    }
}
