using System;
using System.Collections.Generic;
using System.Linq;
using Eve.MeldeDaten;
using NHibernate;
using NHibernate.Linq;
using Quanedex.Entities;
using Quanedex.RvBea;
using Quanedex.RvBea.Abstractions;
using Quanedex.RvBea.WertelisteAG.Abstractions;

namespace Eve.Uebertragung
{
    /// <summary>What the handlers of rvBEA replies (XML files of the pension insurance) share.</summary>
    public abstract class RvBeaResponseHandler : ResponseHandlerBase
    {
        protected RvBeaResponseHandler(ISession session) : base(session)
        {
        }

        /// <summary>
        /// The Mandant's transmissions of the procedure that the reply answers: sent to the reply's
        /// sender with the reply's file sequence number. <paramref name="expected"/> names what was searched.
        /// </summary>
        protected List<EveDatenSendung> FindeVersandmeldungen(EveMeldeDatenVerfahrensKuerzel verfahren, IRvBea response, Mandant mandant,
            out IEnumerable<string> expected)
        {
            var empfaenger = response.Vorlaufsatz.Absendernummer;
            var dateinummer = response.Vorlaufsatz.Dateifolgenummer;
            expected = new[] { verfahren.ToString(), empfaenger, dateinummer };
            if (!int.TryParse(dateinummer, out var nummer))
                return new List<EveDatenSendung>();

            return Session.Query<EveDatenSendung>()
                .Where(x => x.MeldeDaten.Mandant.Id == mandant.Id && x.MeldeDaten.VerfahrensKuerzel == verfahren && x.MeldeDaten.EmpfaengerBN == empfaenger)
                .ToList()
                .Where(x => int.TryParse(x.MeldeDaten.DateiNummer, out var n) && n == nummer)
                .ToList();
        }

        /// <summary>
        /// Takes over a processing result: each rejected record is written back (<see cref="WriteAbweisung"/>)
        /// and listed in <paramref name="errors"/>; <paramref name="response"/> is the result's text.
        /// </summary>
        protected void ParseVerarbeitungsergebnis(IVerarbeitungsergebnis result, List<string> errors, out string response)
        {
            response = string.IsNullOrWhiteSpace(result.Ergebnistext) ? "Die Datei wurde verarbeitet." : result.Ergebnistext;
            foreach (var abweisung in result.Datensatzabweisungen ?? Array.Empty<IVerarbeitungsergebnisDatensatzabweisungKernpruefung>())
            {
                WriteAbweisung(abweisung);
                errors.Add($"Der Datensatz {abweisung.Datensatz_ID} wurde abgewiesen: " +
                           string.Join("; ", abweisung.Fehlercode.Select(x => x.Fehlernummer + " " + x.Fehlertext)));
            }
        }

        /// <summary>Keeps a value list of the receiving office with the raw reply, in the container RvBeaWerteliste.</summary>
        protected void WriteWerteliste(IRvBeaFactory factory, EveFileInfo file, IRvBea response, IWertelisteAG list, Mandant mandant)
        {
            SaveResponseBlob(file, "RvBeaWerteliste", file.Verfahren.ToString(), "werteliste.xml");
        }

        /// <summary>Writes a rejected record back to the message it answers; by default nothing is written.</summary>
        protected virtual void WriteAbweisung(IVerarbeitungsergebnisDatensatzabweisungKernpruefung abweisung)
        {
        }
    }

    /// <summary>The texts of A1 replies' error codes and reasons.</summary>
    public static class A1ErrorTextMapping
    {
        /// <summary>One error code line: number and text.</summary>
        public static string FormatErrorMessage(string previousMessage, string fehlernummer, string fehlertext) =>
            $"{fehlernummer}: {fehlertext}";

        /// <summary>The reason of a refusal as "message; hint", as the reply gives it.</summary>
        public static string GetDetailedErrorText(string ablehnungsgrund) => ablehnungsgrund;
    }
}
