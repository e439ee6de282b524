/*
 * Sends an empty data-fetch document through an ERiC data-fetch session, authenticated with the
 * certificate the base class creates, and returns the protocols read from ELSTER's answer.
 */
using System.Collections.Generic;
using NHibernate;
using NLog;
using Quanedex.Entities;

namespace Eve.Uebertragung.ElsterEric
{
	using Elster = Quanedex.Elster.Eric.Models.Datenabholung.V31.Elster;

	/// <summary>
	/// Fetches the ELSTER protocols of the Mandant's sender that were not fetched yet.
	/// </summary>
	public class EricProtokollAbholung : EricDatenabholungTransfer
	{
		public EricProtokollAbholung(EveMain eveApp, ISession session, Logger logger, Mandant mandant) : base(eveApp, session, logger, mandant)
		{
		}

		public List<string> Execute()
		{
			string answer;
			using (var certificate = CreateCertificate())
			using (var bearbeitung = Quanedex.Elster.Eric.Eric.StarteBearbeitung(Quanedex.Elster.Eric.EricBearbeitung.Datenabholung))
			{
				// A missing server answer throws, and the certificate and session are disposed in
				// either case.
				answer = bearbeitung.Versand(CreateDocument(new Elster()), certificate.GetCryptoParameter()).Ausfuehren().ServerAntwort
					?? throw new Exception.ElsterException("Die ELSTER-Datenabholung wurde abgewiesen.");
			}

			// When the answer holds no protocols, an empty list is returned instead of null.
			return ReadDocument(new ElsterResponse(answer)).Protokolle ?? new List<string>();
		}
	}
}
