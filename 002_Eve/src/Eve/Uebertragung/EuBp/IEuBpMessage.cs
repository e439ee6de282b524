namespace Eve.Uebertragung.EuBp.Messages
{
	/// <summary>A message builder of the euBP handler.</summary>
	public interface IEuBpMessage
	{
		EuBpTransferMethodHandler Handler { get; }
	}
}
