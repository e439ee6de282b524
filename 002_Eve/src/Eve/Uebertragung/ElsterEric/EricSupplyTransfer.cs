using System.IO;
using System.Linq;
using System.Xml.Linq;
using Eve.Elster;
using NHibernate;
using NHibernate.Linq;
using NLog;
using Quanedex.Elster.Eric;
using Quanedex.Entities;

namespace Eve.Uebertragung.ElsterEric
{
	/// <summary>
	/// An exchange of a Mandant with ELSTER through ERiC, authenticated with the sender's ELSTER
	/// certificate that the EVE settings choose.
	/// </summary>
	public abstract class EricTransfer
	{
		protected EricTransfer(EveMain eveApp, ISession session, Logger logger, Mandant mandant)
		{
			EveApp = eveApp;
			Session = session;
			Logger = logger;
			Mandant = mandant;
		}

		protected EveMain EveApp { get; }

		protected ISession Session { get; }

		protected Logger Logger { get; }

		protected Mandant Mandant { get; }

		protected EveCertificateInfo CreateCertificate()
		{
			var settings = Session.Query<EveSettings>().OrderBy(x => x.EveSettingsId).FirstOrDefault()
				?? throw new Exception.ElsterException("Es sind keine ELSTER-Einstellungen hinterlegt.");
			return EveApp.CreateElsterTransferCertificate(Session, settings, Mandant.Absender);
		}
	}

	/// <summary>
	/// Sends the ELSTER document of a transmission (wage-tax return or wage-tax data) and takes over
	/// ELSTER's answer: the transmission is sent when the transfer header and every data block
	/// come back with code 0.
	/// </summary>
	public class EricSupplyTransfer : EricTransfer
	{
		private readonly EveDatenSendung _sendung;

		public EricSupplyTransfer(EveMain eveApp, ISession session, Logger logger, EveDatenSendung sendung)
			: base(eveApp, session, logger, sendung.MeldeDaten.Mandant)
		{
			_sendung = sendung;
		}

		public UebertragungReturnInfo Execute()
		{
			var document = XDocument.Load(new MemoryStream(_sendung.MeldeDaten.Daten));
			var datenartVersion = _sendung.MeldeDaten.VerfahrensKuerzel == EveMeldeDatenVerfahrensKuerzel.ElsterLohn
				? "ElsterLohn"
				: $"LStA_{ElsterAnmeldungYear.GetYear(document)}";

			string answer;
			Quanedex.Elster.Eric.EricAnswerErrorMessages errors;
			using (var certificate = CreateCertificate())
			using (var bearbeitung = Eric.StarteBearbeitung(datenartVersion))
			{
				var ergebnis = bearbeitung.Versand(document, certificate.GetCryptoParameter()).Ausfuehren();
				answer = ergebnis.ServerAntwort;
				errors = ergebnis.GetErrorMessages();
			}

			var failures = ElsterReturnCodeInfo.FromErrorMessages(errors).Where(x => x.IsError).ToList();
			if (answer == null || failures.Count != 0)
			{
				_sendung.VersandStatus = EveVersandStatus.Fehlgeschlagen;
				_sendung.StatusMessage = StringUtils.MaxLength(string.Join("\n", failures), 4000);
				Logger.Error("ELSTER-Versand von {0} abgewiesen: {1}", _sendung.EveDatenSendungId, _sendung.StatusMessage);
				return new UebertragungReturnInfo(UebertragungReturnCode.UebertragungsFehler, "Der ELSTER-Versand wurde abgewiesen.", _sendung.StatusMessage);
			}

			_sendung.VersandStatus = EveVersandStatus.Versendet;
			_sendung.StatusMessage = errors.TransferHeaderStatus?.Meldung;
			return new UebertragungReturnInfo(UebertragungReturnCode.Ok);
		}
	}
}
