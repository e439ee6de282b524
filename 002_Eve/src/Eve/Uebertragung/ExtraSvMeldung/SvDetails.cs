/*
 * Builds a read-only display summary of one transmission. The constructor first copies the stored
 * metadata of the transmission and its MeldeDaten. When raw file data is present and parses as a
 * message file, it replaces the sender, the receiver number and the creation date with the values
 * from the file itself, and fills in the record count and the eXTra check. ToString renders all of
 * it as German text lines.
 */
using System;
using System.Linq;
using System.Text;
using Eve.MeldeDaten;
using Quanedex.Entities;

namespace Eve.Uebertragung.ExtraSvMeldung
{
    /// <summary>
    /// The details of a transmission for display: its file with sender, receiver and records, the
    /// transfer method and state, and whether eXTra can take it to the GKV communication server.
    /// </summary>
    public class SvDetails
    {
        public SvDetails(EveDatenSendung datenSendung)
        {
            var meldeDaten = datenSendung.MeldeDaten;
            Id = datenSendung.EveDatenSendungId;
            Dateiname = meldeDaten.DateiName;
            Dateinummer = meldeDaten.DateiNummer;
            Verfahren = meldeDaten.VerfahrensKuerzel;
            Uebertragungsverfahren = datenSendung.Verfahren;
            VersandStatus = datenSendung.VersandStatus;
            StatusMessage = datenSendung.StatusMessage;
            AbsenderBetriebsnummer = meldeDaten.AbsenderBN;
            AbsenderName = meldeDaten.AbsenderName;
            EmpfaengerBetriebsnummer = meldeDaten.EmpfaengerBN;
            EmpfaengerName = meldeDaten.EmpfaengerName;
            Erstellungsdatum = meldeDaten.ErstellDatum;
            IstTest = meldeDaten.TestMerker;

            // When Daten is null or FromBytes yields another kind of file, the record count stays
            // 0, ExtraMoeglich stays false and ExtraMeldung stays null. EmpfaengerName is never
            // taken from the file, so it keeps the stored value.
            if (meldeDaten.Daten != null && EveFileInfo.FromBytes(meldeDaten.Daten, meldeDaten.DateiName) is MessageInfo file)
            {
                AbsenderBetriebsnummer = file.AbsenderBetriebsnummer;
                AbsenderName = file.AbsenderName;
                EmpfaengerBetriebsnummer = file.EmpfaengerBetriebsnummer;
                Erstellungsdatum = file.Erstellungsdatum;
                // Records with KE "VOSZ" or "NCSZ" are left out, so a file whose records are VOSZ,
                // three others and NCSZ counts 3.
                AnzahlDatensaetze = file.Message.Datensaetze.Count(x => x.KE != "VOSZ" && x.KE != "NCSZ");
                // The reason returned in meldung is stored even when the transfer is possible.
                ExtraMoeglich = ExtraSvKonfig.UebertragungMoeglich(file, out var meldung);
                ExtraMeldung = meldung;
            }
        }

        public int Id { get; }
        public string Dateiname { get; }
        public string Dateinummer { get; }
        public EveMeldeDatenVerfahrensKuerzel Verfahren { get; }
        public EveUebertragungsVerfahren Uebertragungsverfahren { get; }
        public EveVersandStatus VersandStatus { get; }
        public string StatusMessage { get; }
        public string AbsenderBetriebsnummer { get; }
        public string AbsenderName { get; }
        public string EmpfaengerBetriebsnummer { get; }
        public string EmpfaengerName { get; }
        public DateTime Erstellungsdatum { get; }
        public bool IstTest { get; }

        /// <summary>The number of records between the lead and the closing record.</summary>
        public int AnzahlDatensaetze { get; }

        /// <summary>Whether the file can go over eXTra to the GKV communication server; else why not.</summary>
        public bool ExtraMoeglich { get; }
        public string ExtraMeldung { get; }

        public override string ToString()
        {
            var text = new StringBuilder();
            text.AppendLine($"Datensendung {Id}: {Dateiname} (Nr. {Dateinummer}){(IstTest ? ", Testdaten" : "")}");
            text.AppendLine($"Verfahren: {Verfahren}, Übertragung: {Uebertragungsverfahren}, Status: {VersandStatus}");
            text.AppendLine($"Absender: {AbsenderBetriebsnummer} {AbsenderName}");
            text.AppendLine($"Empfänger: {EmpfaengerBetriebsnummer} {EmpfaengerName}");
            text.AppendLine($"Erstellt: {Erstellungsdatum:dd.MM.yyyy HH:mm:ss}, Datensätze: {AnzahlDatensaetze}");
            // Without a reason, a refused eXTra transfer reads "eXTra: nicht möglich". The text
            // has no trailing line break, and the status message is appended on a new line only
            // when it is not empty.
            text.Append(ExtraMoeglich ? "eXTra: möglich" : "eXTra: " + (ExtraMeldung ?? "nicht möglich"));
            if (!string.IsNullOrEmpty(StatusMessage))
                text.AppendLine().Append("Meldung: " + StatusMessage);
            return text.ToString();
        }
    }
}
