/*
 * Bundles a transmission with its file and the Mandant read from its MeldeDaten at construction.
 * The receiver name is optional and stays null unless given.
 */
using Quanedex.Entities;
using Eve.MeldeDaten;

namespace Eve.Uebertragung
{
	public class TransmissionInfo
	{
		public EveDatenSendung Transmission { get; private set; }

		public EveFileInfo File { get; private set; }

		public Mandant Mandant { get; private set; }

		/// <summary>The name of the receiving office, where the caller knows it.</summary>
		public string ReceiverName { get; private set; }

		public TransmissionInfo(EveDatenSendung transmission, EveFileInfo file, string receiverName = null)
		{
			ReceiverName = receiverName;
			Transmission = transmission;
			File = file;
			Mandant = transmission.MeldeDaten.Mandant;
		}
	}
}
