using Quanedex.Entities;
using ExtraStandard.Extra14;

namespace Eve.Uebertragung.Extra14
{
	/// <summary>
	/// Holds an eXTra 1.4 request together with its serialized request and query bytes, kept for
	/// archiving.
	/// </summary>
	public class DataRequestInfo
	{
		public DataRequestInfo(Mandant mandant, TransportRequestType request, byte[] requestData, byte[] queryData)
		{
			Mandant = mandant;
			Request = request;
			RequestData = requestData;
			QueryData = queryData;
		}

		public Mandant Mandant { get; }

		public TransportRequestType Request { get; }

		public byte[] RequestData { get; }

		public byte[] QueryData { get; }
	}
}
