using System.Collections;
using System.Collections.Generic;
using Eve.Uebertragung.Extra13;
using ExtraStandard.Extra13;
using Quanedex.Entities;

namespace Eve.Uebertragung.EuBp
{
	/// <summary>
	/// The messages of one euBP supply and the transmissions they carry, by message request ID.
	/// </summary>
	public class EuBpRequestMapping : IEnumerable<EuBpRequestMapping.PackageTransmission>
	{
		private readonly List<PackageTransmission> _items = new List<PackageTransmission>();

		public void Add(ExtraRequestMessage message, EveDatenSendung transmission)
		{
			_items.Add(new PackageTransmission(message.Message, transmission));
		}

		public bool TryGetTransmission(string requestId, out EveDatenSendung transmission)
		{
			transmission = _items.Find(x => x.Package.MessageHeader.RequestDetails.RequestID.Value == requestId)?.Transmission;
			return transmission != null;
		}

		public IEnumerator<PackageTransmission> GetEnumerator() => _items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public class PackageTransmission
		{
			public PackageTransmission(MessageRequestType package, EveDatenSendung transmission)
			{
				Package = package;
				Transmission = transmission;
			}

			public MessageRequestType Package { get; }

			public EveDatenSendung Transmission { get; }
		}
	}

	/// <summary>
	/// The request ID of a euBP message names its transmission, so that replies find it again.
	/// </summary>
	public static class EuBpRequestId
	{
		private const string Prefix = "EUBP-";

		public static string Generate(int eveDatenSendungId) => Prefix + eveDatenSendungId;

		public static bool TryParse(string requestId, out int eveDatenSendungId)
		{
			eveDatenSendungId = 0;
			return requestId != null && requestId.StartsWith(Prefix) && int.TryParse(requestId.Substring(Prefix.Length), out eveDatenSendungId);
		}
	}
}
