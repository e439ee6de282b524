/*
 * Holds a client's transport request together with the raw request and query bytes. The
 * constructor sets every property once, and the arrays are stored by reference, not copied.
 */
using Quanedex.Entities;
using ExtraStandard.Extra13;

namespace Eve.Uebertragung.Extra13
{
	public class DataRequestInfo
	{
		public DataRequestInfo(Mandant mandant, TransportRequestType request, byte[] requestData, byte[] queryData)
		{
			Mandant = mandant;
			Request = request;
			RequestData = requestData;
			QueryData = queryData;
		}

		public Mandant Mandant { get; private set; }

		public TransportRequestType Request { get; private set; }

		public byte[] RequestData { get; private set; }

		public byte[] QueryData { get; private set; }
	}
}
