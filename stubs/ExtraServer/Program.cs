// Stand-in for the three eXTra communication servers the program sends to: the GKV communication
// server (BN 19878051, eXTra 1.4), the DSRV communication server (BN 66667777, eXTra 1.4) and the
// euBP server of the DRV (BN 66667777, eXTra 1.3). A loopback HTTP server that takes eXTra requests
// by POST on any path, keeps each request as a file, answers with the IDs taken from the request,
// serves on a data request the replies waiting for the sender and stops serving a reply once it has
// been acknowledged.
//
//   ExtraServer.exe <port> <folder>
//
// Folder layout:
//   received/                     every request as sent (one file per request)
//   senders/<BN>/sender.cer       registration of a sender: its certificate; replies are encrypted for it
//   senders/<BN>/replies/<PROC>/[<RequestID>/]<file>
//                                 a reply file for that sender and procedure; an optional folder names
//                                 the request ID the reply answers
//   server.pfx                    optional key of the server; lets it read encrypted euBP supplies
//   served.tsv                    the response IDs given to the replies and whether they are acknowledged
// A request of an unregistered sender or a malformed request is answered with an eXTra error document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using ExtraStandard;
using X13 = ExtraStandard.Extra13;
using X14 = ExtraStandard.Extra14;

namespace ExtraServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2 || !int.TryParse(args[0], out var port))
			{
				Console.Error.WriteLine("Usage: ExtraServer.exe <port> <folder>");
				return 1;
			}

			using (var host = new ExtraServerHost(port, args[1]))
			{
				host.Start();
				Console.WriteLine($"eXTra server stand-in listening on 127.0.0.1:{port}");
				System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
			}
			return 0;
		}
	}

	/// <summary>The server on 127.0.0.1:port, answering each request in turn on a background thread.</summary>
	public sealed class ExtraServerHost : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly Server _server;

		public ExtraServerHost(int port, string folder)
		{
			_server = new Server(folder);
			// This stub serves plain HTTP on the loopback address, with no TLS and no client
			// certificate. The real communication servers are reached over HTTPS.
			_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		}

		public void Start()
		{
			_listener.Start();
			new System.Threading.Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = _listener.GetContext(); }
				catch (HttpListenerException) { return; }
				catch (ObjectDisposedException) { return; }

				byte[] answer;
				using (var ms = new MemoryStream())
				{
					context.Request.InputStream.CopyTo(ms);
					lock (_server)
						answer = _server.Handle(ms.ToArray());
				}
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.ContentLength64 = answer.Length;
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			}
		}

		public void Dispose() => _listener.Close();
	}

	internal class RequestException : Exception
	{
		public RequestException(string code, string message) : base(message) { Code = code; }
		public string Code { get; }
	}

	internal class Server
	{
		private readonly string _folder;
		private int _nextResponseId;

		public Server(string folder)
		{
			_folder = folder;
			Directory.CreateDirectory(Path.Combine(folder, "received"));
			_nextResponseId = Served().Select(x => long.Parse(x[0])).DefaultIfEmpty(0).Select(x => (int)x).Max() + 1;
		}

		public byte[] Handle(byte[] request)
		{
			File.WriteAllBytes(Path.Combine(_folder, "received", $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.xml"), request);
			try
			{
				string version;
				try
				{
					var doc = new XmlDocument();
					doc.Load(new MemoryStream(request));
					version = doc.DocumentElement.LocalName == "Transport" ? doc.DocumentElement.GetAttribute("version") : null;
				}
				catch (XmlException ex)
				{
					throw new RequestException("E001", "Die Anfrage ist kein wohlgeformtes XML: " + ex.Message);
				}

				switch (version)
				{
					case "1.4": return Handle14(Read<X14.TransportRequestType>(request)).Serialize();
					case "1.3": return Handle13(Read<X13.TransportRequestType>(request)).Serialize();
					default: throw new RequestException("E002", "Die Anfrage ist kein eXTra-Transport der Version 1.3 oder 1.4.");
				}
			}
			catch (RequestException ex)
			{
				return new X14.ExtraErrorType
				{
					Flag = new[] { new X14.FlagType1 { Code = new X14.ClassifiableIDType { Value = ex.Code }, Text = new X14.TextType { Value = ex.Message }, weight = ExtraFlagWeight.Error } }
				}.Serialize();
			}
		}

		private static T Read<T>(byte[] data)
		{
			try { return data.Deserialize<T>(); }
			catch (InvalidOperationException ex) { throw new RequestException("E002", "Die Anfrage entspricht nicht dem eXTra-Schema: " + ex.InnerException?.Message); }
		}

		private static string Required(string value, string part) =>
			string.IsNullOrWhiteSpace(value) ? throw new RequestException("E003", $"In der Anfrage fehlt {part}.") : value;

		private string SenderFolder(string senderId)
		{
			var folder = Path.Combine(_folder, "senders", senderId);
			if (!File.Exists(Path.Combine(folder, "sender.cer")))
				throw new RequestException("E010", $"Der Absender {senderId} ist nicht zugelassen.");
			return folder;
		}

		// eXTra 1.4 (GKV communication server, DSRV)

		private X14.TransportResponseType Handle14(X14.TransportRequestType request)
		{
			var header = request.TransportHeader;
			var senderId = Required(header?.Sender?.SenderID?.Value, "der Absender");
			var requestId = Required(header.RequestDetails?.RequestID?.Value, "die RequestID");
			var receiverId = Required(header.Receiver?.ReceiverID?.Value, "der Empfänger");
			var senderFolder = SenderFolder(senderId);
			var items = request.TransportBody?.Items ?? throw new RequestException("E003", "In der Anfrage fehlt der TransportBody.");

			var response = new X14.TransportResponseType
			{
				version = X14.SupportedVersionsType.Item14,
				profile = request.profile,
				TransportHeader = new X14.TransportResponseHeaderType
				{
					Sender = new X14.SenderType { SenderID = new X14.ClassifiableIDType { Value = receiverId } },
					Receiver = new X14.ReceiverType { ReceiverID = new X14.ClassifiableIDType { Value = senderId } },
					RequestDetails = new X14.RequestDetailsType { RequestID = new X14.ClassifiableIDType { Value = requestId } },
					ResponseDetails = Details14(NewResponseId(), "I000", "Die Anfrage wurde angenommen."),
				},
				TransportBody = new X14.TransportResponseBodyType(),
			};

			var packages = items.OfType<X14.PackageRequestType>().ToList();
			var service = items.OfType<X14.DataType1>().Select(x => x.Item).OfType<X14.ElementSequenceType>().SelectMany(x => x.Any ?? new object[0]).FirstOrDefault();
			if (packages.Count != 0)
			{
				// Data supply: one answer per package, under the package's own request ID.
				response.TransportBody.Items = packages.Select(p => (object)new X14.PackageResponseType
				{
					PackageHeader = new X14.PackageResponseHeaderType
					{
						RequestDetails = new X14.RequestDetailsType { RequestID = new X14.ClassifiableIDType { Value = Required(p.PackageHeader?.RequestDetails?.RequestID?.Value, "die RequestID des Pakets") } },
						ResponseDetails = Details14(NewResponseId(), "I000", "Das Paket wurde angenommen."),
					},
				}).ToArray();
			}
			else if (service is X14.DataRequestType dataRequest)
			{
				response.TransportBody.Items = Replies(senderFolder, Filter.From(dataRequest.Query?.Select(a => (a.property, a.ItemsElementName?.FirstOrDefault().ToString(), (a.Items?.FirstOrDefault() as X14.OperandType)?.Value))))
					.Select(r => (object)new X14.PackageResponseType
					{
						PackageHeader = new X14.PackageResponseHeaderType
						{
							Sender = new X14.SenderType { SenderID = new X14.ClassifiableIDType { Value = receiverId } },
							Receiver = new X14.ReceiverType { ReceiverID = new X14.ClassifiableIDType { Value = senderId } },
							RequestDetails = new X14.RequestDetailsType { RequestID = new X14.ClassifiableIDType { Value = r.RequestId }, Procedure = r.Procedure },
							ResponseDetails = Details14(r.ResponseId, "I000", "Verarbeitungsergebnis"),
						},
						PackagePlugIns = new X14.AnyPlugInContainerType
						{
							Any = new object[] { new X14.DataSourceType { DataContainer = new X14.DataContainerType { type = ExtraContainerType.File, name = r.Name, created = r.Created, createdSpecified = true } } },
						},
						PackageBody = new X14.PackageResponseBodyType { Items = new object[] { new X14.DataType1 { Item = new X14.Base64CharSequenceType { Value = r.Data } } } },
					}).ToArray();
			}
			else if (service is X14.ConfirmationOfReceiptType confirmation)
			{
				Acknowledge(senderId, confirmation.PropertySet?.Value?.Select(x => x.Value));
			}
			else
			{
				throw new RequestException("E003", "Der TransportBody enthält weder Pakete noch eine Datenanforderung oder Quittung.");
			}

			return response;
		}

		private static X14.ResponseDetailsType Details14(string responseId, string code, string text) => new X14.ResponseDetailsType
		{
			ResponseID = new X14.ClassifiableIDType { Value = responseId },
			TimeStamp = DateTime.Now,
			TimeStampSpecified = true,
			Report = new X14.ReportType
			{
				highestWeight = ExtraFlagWeight.Info,
				Flag = new[] { new X14.FlagType { Code = new X14.ClassifiableIDType { Value = code }, Text = new X14.TextType { Value = text }, weight = ExtraFlagWeight.Info } },
			},
		};

		// eXTra 1.3 (euBP)

		private X13.TransportResponseType Handle13(X13.TransportRequestType request)
		{
			var header = request.TransportHeader;
			var senderId = Required(header?.Sender?.SenderID?.Value, "der Absender");
			var requestId = Required(header.RequestDetails?.RequestID?.Value, "die RequestID");
			var receiverId = Required(header.Receiver?.ReceiverID?.Value, "der Empfänger");
			var senderFolder = SenderFolder(senderId);
			var items = request.TransportBody?.Items ?? throw new RequestException("E003", "In der Anfrage fehlt der TransportBody.");

			var response = new X13.TransportResponseType
			{
				version = X13.SupportedVersionsType.Item13,
				profile = request.profile,
				TransportHeader = new X13.TransportResponseHeaderType
				{
					Sender = new X13.SenderType { SenderID = new X13.ClassifiableIDType { Value = receiverId } },
					Receiver = new X13.ReceiverType { ReceiverID = new X13.ClassifiableIDType { Value = senderId } },
					RequestDetails = new X13.RequestDetailsType { RequestID = new X13.ClassifiableIDType { Value = requestId } },
					ResponseDetails = Details13(NewResponseId(), "I000", "Die Anfrage wurde angenommen."),
				},
				TransportBody = new X13.TransportResponseBodyType(),
			};

			var transformed = items.OfType<X13.TransformedDataType>().FirstOrDefault();
			var service = items.OfType<X13.DataType1>().Select(x => x.Item).OfType<X13.ElementSequenceType>().SelectMany(x => x.Any ?? new object[0]).FirstOrDefault();
			if (transformed != null)
			{
				// Data supply: the messages sit encrypted for the server; each is answered under its request ID.
				response.TransportBody.Items = ReadMessages(Decrypt(transformed.Value)).Select(m => (object)new X13.MessageResponseType
				{
					MessageHeader = new X13.MessageResponseHeaderType
					{
						RequestDetails = new X13.RequestDetailsType { RequestID = new X13.ClassifiableIDType { Value = Required(m.MessageHeader?.RequestDetails?.RequestID?.Value, "die RequestID der Nachricht") } },
						ResponseDetails = Details13(NewResponseId(), "I000", "Die Nachricht wurde angenommen."),
					},
				}).ToArray();
			}
			else if (service is X13.DataRequestType dataRequest)
			{
				response.TransportBody.Items = Replies(senderFolder, Filter.From(dataRequest.Query?.Select(a => (a.property, a.ItemsElementName?.FirstOrDefault().ToString(), (a.Items?.FirstOrDefault() as X13.OperandType)?.Value))))
					.Select(r => (object)new X13.MessageResponseType
					{
						MessageHeader = new X13.MessageResponseHeaderType
						{
							Sender = new X13.SenderType { SenderID = new X13.ClassifiableIDType { Value = receiverId } },
							Receiver = new X13.ReceiverType { ReceiverID = new X13.ClassifiableIDType { Value = senderId } },
							RequestDetails = new X13.RequestDetailsType { RequestID = new X13.ClassifiableIDType { Value = r.RequestId }, Procedure = r.Procedure },
							ResponseDetails = Details13(r.ResponseId, "I000", "Verarbeitungsergebnis"),
						},
						MessagePlugIns = new X13.AnyPlugInContainerType
						{
							Items = new object[] { new X13.DataSourceType { DataContainer = new X13.DataContainerType { type = ExtraContainerType.File, name = r.Name, created = r.Created, createdSpecified = true } } },
						},
						MessageBody = new X13.MessageResponseBodyType { Item = new X13.DataType1 { Item = new X13.Base64CharSequenceType { Value = r.Data } } },
					}).ToArray();
			}
			else if (service is X13.ConfirmationOfReceiptType confirmation)
			{
				Acknowledge(senderId, confirmation.PropertySet?.Value?.Select(x => x.Value));
			}
			else
			{
				throw new RequestException("E003", "Der TransportBody enthält weder Daten noch eine Datenanforderung oder Quittung.");
			}

			return response;
		}

		private static X13.ResponseDetailsType Details13(string responseId, string code, string text) => new X13.ResponseDetailsType
		{
			ResponseID = new X13.ClassifiableIDType { Value = responseId },
			TimeStamp = DateTime.Now,
			TimeStampSpecified = true,
			Report = new X13.ReportType
			{
				highestWeight = ExtraFlagWeight.Info,
				Flag = new[] { new X13.FlagType { Code = new X13.ClassifiableIDType { Value = code }, Text = new X13.TextType { Value = text }, weight = ExtraFlagWeight.Info } },
			},
		};

		private byte[] Decrypt(byte[] data)
		{
			var pfx = Path.Combine(_folder, "server.pfx");
			if (!File.Exists(pfx))
				throw new RequestException("E020", "Die Daten können nicht entschlüsselt werden.");
			var cms = new EnvelopedCms();
			try
			{
				cms.Decode(data);
				cms.Decrypt(new X509Certificate2Collection(new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable)));
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new RequestException("E020", "Die Daten können nicht entschlüsselt werden: " + ex.Message);
			}
			return cms.ContentInfo.Content;
		}

		/// <summary>The messages written one after another, without a common root element.</summary>
		private static IEnumerable<X13.MessageRequestType> ReadMessages(byte[] payload)
		{
			var serializer = ExtraUtilities.GetSerializer<X13.MessageRequestType>();
			using (var reader = XmlReader.Create(new MemoryStream(payload), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
			{
				reader.MoveToContent();
				while (!reader.EOF)
				{
					if (reader.NodeType == XmlNodeType.Element)
						yield return (X13.MessageRequestType)serializer.Deserialize(reader);
					else
						reader.Read();
				}
			}
		}

		// Replies and acknowledgements

		private class Reply
		{
			public string ResponseId, RequestId, Procedure, Name;
			public DateTime Created;
			public byte[] Data;
		}

		/// <summary>The arguments of a data request: procedure, receiver and the response IDs wanted.</summary>
		private class Filter
		{
			public string Procedure, ReceiverId;
			public long MinResponseId = long.MinValue;

			public static Filter From(IEnumerable<(string Property, string Operator, string Value)> arguments)
			{
				var filter = new Filter();
				foreach (var (property, op, value) in arguments ?? Enumerable.Empty<(string, string, string)>())
				{
					if (property == ExtraPropertyName.Procedure) filter.Procedure = value;
					else if (property == ExtraPropertyName.ReceiverID) filter.ReceiverId = value;
					else if (property == ExtraPropertyName.ResponseID && long.TryParse(value, out var id))
						filter.MinResponseId = op == "GE" ? id : id + 1;
				}
				return filter;
			}
		}

		/// <summary>
		/// The replies waiting for the sender that the filter asks for and that are not acknowledged,
		/// encrypted for the sender's certificate. A reply keeps its response ID until acknowledged.
		/// </summary>
		private IEnumerable<Reply> Replies(string senderFolder, Filter filter)
		{
			var senderId = Path.GetFileName(senderFolder);
			var cert = new X509Certificate2(Path.Combine(senderFolder, "sender.cer"));
			var replies = Path.Combine(senderFolder, "replies");
			if (!Directory.Exists(replies))
				return new Reply[0];

			var served = Served().ToList();
			var result = new List<Reply>();
			foreach (var file in Directory.GetFiles(replies, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
			{
				var relative = file.Substring(replies.Length + 1).Replace('\\', '/');
				var parts = relative.Split('/');
				if (parts.Length < 2 || (filter.Procedure != null && parts[0] != filter.Procedure))
					continue;

				var entry = served.FirstOrDefault(x => x[1] == senderId && x[2] == relative);
				if (entry == null)
				{
					entry = new[] { NewResponseId(), senderId, relative, "0" };
					served.Add(entry);
				}
				if (entry[3] == "1" || long.Parse(entry[0]) < filter.MinResponseId)
					continue;

				result.Add(new Reply
				{
					ResponseId = entry[0],
					RequestId = parts.Length > 2 ? parts[1] : Path.GetFileNameWithoutExtension(file),
					Procedure = parts[0],
					Name = Path.GetFileName(file),
					Created = File.GetLastWriteTime(file),
					// Standard CMS (the content itself is encrypted, not wrapped in an OCTET STRING as EnvelopedCms does under Mono).
					Data = Eve.Crypt.CryptSv.EncryptMessage(File.ReadAllBytes(file), cert, null),
				});
			}
			WriteServed(served);
			return result;
		}

		private void Acknowledge(string senderId, IEnumerable<string> responseIds)
		{
			var ids = new HashSet<string>(responseIds ?? Enumerable.Empty<string>());
			if (ids.Count == 0)
				throw new RequestException("E004", "Die Quittung nennt keine ResponseID.");
			var served = Served().ToList();
			foreach (var entry in served.Where(x => x[1] == senderId && ids.Contains(x[0])))
				entry[3] = "1";
			WriteServed(served);
		}

		private string ServedFile => Path.Combine(_folder, "served.tsv");

		private IEnumerable<string[]> Served() =>
			File.Exists(ServedFile) ? File.ReadAllLines(ServedFile).Where(x => x.Length > 0).Select(x => x.Split('\t')) : Enumerable.Empty<string[]>();

		private void WriteServed(IEnumerable<string[]> served) => File.WriteAllLines(ServedFile, served.Select(x => string.Join("\t", x)));

		private string NewResponseId() => (_nextResponseId++).ToString();
	}
}
