using Quanedex.Entities;

namespace Eve.Uebertragung.Filters
{
	/// <summary>
	/// Tells whether transmissions of a procedure are to be sent (or acknowledged).
	/// </summary>
	public interface ITransferProcedureFilter
	{
		bool IsEnabled(EveUebertragungsVerfahren transferMethod, EveMeldeDatenVerfahrensKuerzel procedure);
	}

	/// <summary>
	/// Creates the procedure filter of a configuration section; no name means the filter for sending.
	/// </summary>
	public interface ITransferProcedureFilterFactory
	{
		ITransferProcedureFilter Create(string name = null);
	}
}

namespace Eve.Uebertragung.Filters
{
	/// <summary>
	/// How an Include or Exclude setting reads: all procedures, none, not set, or a list of names.
	/// </summary>
	internal enum ChoiceEvaluator
	{
		All,
		None,
		Empty,
		Choice
	}
}
