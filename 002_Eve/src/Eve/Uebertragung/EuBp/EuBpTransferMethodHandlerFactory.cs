/*
 * Selects EuBpTransferMethodHandler for the EUBP transfer method and accepts only HinweiseE617
 * messages; each CreateHandler call builds a new handler on the given session.
 */
using Quanedex.Entities;
using NHibernate;

namespace Eve.Uebertragung.EuBp
{
	public class EuBpTransferMethodHandlerFactory : ITransferMethodHandlerFactory
	{
		public bool CanHandle(EveUebertragungsVerfahren method)
		{
			return method == EveUebertragungsVerfahren.EUBP;
		}

		public ITransferMethodHandler CreateHandler(EveMain app, ISession session)
		{
			return new EuBpTransferMethodHandler(session);
		}

		public bool CanProcess(EveMeldeDatenVerfahrensKuerzel messageType)
		{
			return messageType == EveMeldeDatenVerfahrensKuerzel.HinweiseE617;
		}
	}
}
