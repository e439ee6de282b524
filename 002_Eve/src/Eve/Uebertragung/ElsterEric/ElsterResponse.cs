namespace Eve.Uebertragung.ElsterEric
{
	/// <summary>
	/// An answer of ELSTER to a transfer.
	/// </summary>
	public class ElsterResponse
	{
		public ElsterResponse(string antwortText) => AntwortText = antwortText;

		/// <summary>The server's answer as ELSTER XML.</summary>
		public string AntwortText { get; }
	}
}
