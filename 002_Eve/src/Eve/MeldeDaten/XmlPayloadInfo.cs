/*
 * Describes an XML-based message file by reading the sender, receiver and creation date from its
 * payload at construction. The nested ContentInfo parses the payload either as an RvBea message or
 * as an eAU message, depending on the procedure code. The outer class copies the needed values
 * into its overridden properties. Responses are matched only by type and creation date.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Quanedex.RvBea;
using Deuev.eAU;
using Deuev.Xml;
using EveMeldeDatenVerfahrensKuerzel = Quanedex.Entities.EveMeldeDatenVerfahrensKuerzel;
using Quanedex.Entities;
using Quanedex.Oluemp.KomServer;

#nullable enable

namespace Eve.MeldeDaten
{
  public class XmlPayloadInfo : EveFileInfo
  {
    /// <summary>
    /// Throws InvalidOperationException when the payload cannot be parsed for the given procedure,
    /// so every instance carries parsed header values.
    /// </summary>
    public XmlPayloadInfo(MessageFileName dateiname, byte[] data, EveMeldeDatenVerfahrensKuerzel verfahren) : base(
        FilePayloadType.XmlBased, dateiname, data, verfahren)
    {

      if (!ContentInfo.TryRead(verfahren, data, out var contentInfo))
        throw new InvalidOperationException("Der Inhalt dieser XML-basierten Meldung kann nicht gelesen werden.");

      Erstellungsdatum = contentInfo.Erstellungsdatum;
      EmpfaengerBetriebsnummer = contentInfo.Empfaengernummer;
      AbsenderBetriebsnummer = contentInfo.Absendernummer;
      AbsenderName = contentInfo.Absendername;
    }

    public override DateTime Erstellungsdatum { get; }

    public override string EmpfaengerBetriebsnummer { get; }

    public override string AbsenderBetriebsnummer { get; }

    public override string AbsenderName { get; }

    public override bool MatchesResponse(EveFileInfo? response)
    {
      // A response matches when it is also XML-based and has the same creation date. For example,
      // two eAU files that both lack a creation date match through the 2000-01-01 fallback.
      return response is XmlPayloadInfo && response.Erstellungsdatum == Erstellungsdatum;
    }

    private class ContentInfo
    {
      private ContentInfo(string verfahrensmerkmal, string absendernummer, string? absendername,
          string empfaengernummer, DateTime erstellungsdatum, string dateifolgenummer)
      {
        Verfahrensmerkmal = verfahrensmerkmal;
        Absendernummer = absendernummer;
        Absendername = absendername;
        Empfaengernummer = empfaengernummer;
        Erstellungsdatum = erstellungsdatum;
        Dateifolgenummer = dateifolgenummer;
      }

      public string Verfahrensmerkmal { get; }
      public string Absendernummer { get; }
      public string? Absendername { get; }
      public string Empfaengernummer { get; }
      public DateTime Erstellungsdatum { get; }
      public string Dateifolgenummer { get; }

      public static bool TryRead(EveMeldeDatenVerfahrensKuerzel kuerzel, byte[] payload,
                                 [NotNullWhen(true)] out ContentInfo? contentInfo)
      {
        // RvBea branch: the factory chosen from the payload info parses the XML, and the header
        // values come from its Vorlaufsatz. The sender name stays null when Kommunikationsdaten is
        // missing.
        if (kuerzel.IsRvBea() && Payload.TryGetInfo(payload, out var info))
        {
          var meldung = info.GetFactory().FromXml(payload);
          contentInfo = new ContentInfo(meldung.Vorlaufsatz.Verfahrensmerkmal, meldung.Vorlaufsatz.Absendernummer,
              meldung.Kommunikationsdaten?.Name_Dateiersteller, meldung.Vorlaufsatz.Empfaengernummer,
              meldung.Vorlaufsatz.Datum_Erstellung, meldung.Vorlaufsatz.Dateifolgenummer);
          return true;
        }

        // eAU branch: the procedure code itself serves as Verfahrensmerkmal, and a missing
        // creation date falls back to 1 Jan 2000.
        if (kuerzel.IsEau() && new PayloadUtility().TryGetInfo(payload, out var einaInfo))
        {
          var verfahren = kuerzel.ToString();
          var absendernummer = einaInfo.Absendernummer;
          var nameDateiersteller = einaInfo.NameDateiersteller;
          var empfaengernummer = einaInfo.Empfaengernummer;
          var erstellungsdatum = einaInfo.DatumErstellung ?? new DateTime(2000, 01, 01);
          var dateifolgenummer = einaInfo.Dateifolgenummer;
          contentInfo = new ContentInfo(verfahren, absendernummer!, nameDateiersteller, empfaengernummer,
              erstellungsdatum, dateifolgenummer);
          return true;
        }

        // Any other procedure code, or a payload that neither reader recognises, yields false.
        contentInfo = null;
        return false;
      }
    }
  }
}
