/*
 * Builds fixed-width DEÜV text records and complete message files, plus rvBEA XML payloads, for
 * the import tests. Line lays out the header of every record. Message and MessageFrom place the
 * given records between a VOSZ lead record and an NCSZ trailer, join them with CRLF and encode
 * them as ASCII. Sent builds the employer's outgoing file, with sender and receiver swapped, which
 * the replies are matched against by file number.
 */
using System.Text;

namespace Backend.Tests;

/// <summary>Reply files as the receiving offices send them, built for the import tests.</summary>
internal static class ImportFiles
{
    /// <summary>A DEÜV record: identifier, procedure, sender 66667777, receiver 12345678, version, creation time, then its fields.</summary>
    public static string Line(string ke, string vernr, string rest, string sender = "66667777", string receiver = "12345678") =>
        ke + "DEUEV" + sender.PadRight(15) + receiver.PadRight(15) + vernr + "20240315120000000000" + "00" + rest;

    /// <summary>
    /// Uses 66667777 as the sender of the lead record.
    /// </summary>
    public static byte[] Message(params string[] records) => MessageFrom("66667777", records);

    public static byte[] MessageFrom(string sender, params string[] records)
    {
        // Two extra slots: the VOSZ lead record goes at index 0, the records fill indices 1 to
        // records.Length, and the NCSZ trailer takes the last index.
        var lines = new string[records.Length + 2];
        lines[0] = Line("VOSZ", "01", "0000042" + "Rentenversicherung".PadRight(30), sender);
        records.CopyTo(lines, 1);
        // The trailer gives the record count as nine digits after the file number; two records
        // give "0000042" + "000000002".
        lines[lines.Length - 1] = Line("NCSZ", "01", "0000042" + records.Length.ToString("D9"));
        // Every record, the trailer included, ends with CRLF.
        return Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>A message file the employer 12345678 sent to 66667777, with file number 42.</summary>
    public static byte[] Sent() => Encoding.ASCII.GetBytes(
        Line("VOSZ", "01", "0000042" + "Muster GmbH".PadRight(30), "12345678", "66667777") + "\r\n"
        + Line("NCSZ", "01", "0000042" + "000000000", "12345678", "66667777") + "\r\n");

    /// <summary>
    /// Twenty blanks fill the place where the DBBM records in ImportTests put a record id, and the
    /// flags are "NNN". The error text follows a DBFE block, padded to 60 characters, so an empty
    /// text still yields that block.
    /// </summary>
    public static string Dsme04(string vsnr, string fehler) =>
        Line("DSME", "04", vsnr + "10" + "".PadRight(20) + "NNN" + "DBFE" + fehler.PadRight(60));

    public static string Dsvv(string vsnr) => Line("DSVV", "01", vsnr);

    /// <summary>
    /// Fields are padded to fixed widths (Personalnummer 20, employer number 15, record id 20),
    /// followed by "J" and a DBNA block with 30 characters each for the surname and the first name.
    /// With the default empty dsid the record id is 20 blanks.
    /// </summary>
    public static string Dsra01(string vsnr, string personalnummer, string bbnrAg, string nachname, string vorname, string dsid = "") =>
        Line("DSRA", "01", vsnr + personalnummer.PadRight(20) + bbnrAg.PadRight(15) + dsid.PadRight(20) + "J"
                           + "DBNA" + nachname.PadRight(30) + vorname.PadRight(30));

    /// <summary>A UV master-data reply (DSSD01) with one hazard tariff entry (DBGT).</summary>
    public static string Dssd01(string vorgangsId, int jahr, string mitgliedsnummer, string lfdNr) =>
        Line("DSSD", "01", vorgangsId.PadRight(20) + jahr.ToString("D4") + mitgliedsnummer.PadRight(20) + lfdNr.PadLeft(3) + "Lohnsumme".PadRight(20)
                           + "20240101" + "20241231" + "DBGT" + "0815".PadRight(10) + "Buero".PadRight(50) + "87654321".PadRight(15) + "20240101" + "        ");

    /// <summary>An rvBEA reply from 66667777 to 12345678 with file sequence number 42 and the given content blocks.</summary>
    public static byte[] RvBea(string verfahrensmerkmal, string datum, string fachdaten = "") => Encoding.UTF8.GetBytes(
        "<Rueckmeldung xmlns=\"urn:test:rvbea\"><Kommunikationsdaten><Name_Dateiersteller>DRV</Name_Dateiersteller></Kommunikationsdaten>" +
        $"<Vorlaufsatz><Verfahrensmerkmal>{verfahrensmerkmal}</Verfahrensmerkmal><Absendernummer>66667777</Absendernummer>" +
        $"<Empfaengernummer>12345678</Empfaengernummer><Datum_Erstellung>{datum}</Datum_Erstellung><Dateifolgenummer>000042</Dateifolgenummer></Vorlaufsatz>{fachdaten}</Rueckmeldung>");

    /// <summary>
    /// The PDF text is ASCII-encoded and then Base64-encoded, so a test can compare the decoded
    /// bytes with the original string.
    /// </summary>
    public static string A1Bewilligung(int a1Id, string pdf) =>
        $"<A1_Bewilligung><Angaben_Arbeitgeber><Datensatz_ID_Ursprungsmeldung>{a1Id}</Datensatz_ID_Ursprungsmeldung></Angaben_Arbeitgeber>" +
        $"<Bescheinigung_PDF_V2>{System.Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf))}</Bescheinigung_PDF_V2><Hinweistext>Gilt 2024</Hinweistext></A1_Bewilligung>";
}
