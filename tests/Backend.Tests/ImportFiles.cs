using System.Text;

namespace Backend.Tests;

/// <summary>Reply files as the receiving offices send them, built for the import tests.</summary>
internal static class ImportFiles
{
    /// <summary>A DEÜV record: identifier, procedure, sender 66667777, receiver 12345678, version, creation time, then its fields.</summary>
    public static string Line(string ke, string vernr, string rest, string sender = "66667777", string receiver = "12345678") =>
        ke + "DEUEV" + sender.PadRight(15) + receiver.PadRight(15) + vernr + "20240315120000000000" + "00" + rest;

    public static byte[] Message(params string[] records)
    {
        var lines = new string[records.Length + 2];
        lines[0] = Line("VOSZ", "01", "0000042" + "Rentenversicherung".PadRight(30));
        records.CopyTo(lines, 1);
        lines[lines.Length - 1] = Line("NCSZ", "01", "0000042" + records.Length.ToString("D9"));
        return Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n");
    }

    public static string Dsvv(string vsnr) => Line("DSVV", "01", vsnr);

    public static string Dsra01(string vsnr, string personalnummer, string bbnrAg, string nachname, string vorname) =>
        Line("DSRA", "01", vsnr + personalnummer.PadRight(20) + bbnrAg.PadRight(15) + "".PadRight(20) + "J"
                           + "DBNA" + nachname.PadRight(30) + vorname.PadRight(30));

    /// <summary>A UV master-data reply (DSSD01) with one hazard tariff entry (DBGT).</summary>
    public static string Dssd01(string vorgangsId, int jahr, string mitgliedsnummer, string lfdNr) =>
        Line("DSSD", "01", vorgangsId.PadRight(20) + jahr.ToString("D4") + mitgliedsnummer.PadRight(20) + lfdNr.PadLeft(3) + "Lohnsumme".PadRight(20)
                           + "20240101" + "20241231" + "DBGT" + "0815".PadRight(10) + "Buero".PadRight(50) + "87654321".PadRight(15) + "20240101" + "        ");

    public static byte[] RvBea(string verfahrensmerkmal, string datum) => Encoding.UTF8.GetBytes(
        "<Rueckmeldung xmlns=\"urn:test:rvbea\"><Kommunikationsdaten><Name_Dateiersteller>DRV</Name_Dateiersteller></Kommunikationsdaten>" +
        $"<Vorlaufsatz><Verfahrensmerkmal>{verfahrensmerkmal}</Verfahrensmerkmal><Absendernummer>66667777</Absendernummer>" +
        $"<Empfaengernummer>12345678</Empfaengernummer><Datum_Erstellung>{datum}</Datum_Erstellung><Dateifolgenummer>000042</Dateifolgenummer></Vorlaufsatz></Rueckmeldung>");
}
