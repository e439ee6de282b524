using Quanedex.Entities;
using Eve.MeldeDaten;

namespace Eve.Uebertragung.EuBp
{
	public class TransmissionInfo
	{
		public EveDatenSendung Transmission { get; private set; }

		public EveFileInfo File { get; private set; }

		public Mandant Mandant { get; private set; }

		/// <summary>
		/// Mandant comes from the transmission's MeldeDaten, so MeldeDaten must not be null.
		/// </summary>
		public TransmissionInfo(EveDatenSendung transmission, EveFileInfo file)
		{
			Transmission = transmission;
			File = file;
			Mandant = transmission.MeldeDaten.Mandant;
		}
	}
}
