/*
 * Imports UV master-data return records of type DSSD01 and DSSD02 through the NHibernate session.
 * ExecuteImport first uploads the raw message text to blob storage, then runs both record-type
 * imports with the resulting blob URI, which every protocol entry stores. For each record the
 * matching members are found by process ID or by fallback queries. Each match gets a
 * UVRueckmeldung with its Gefahrentarifstellen, updated member fields and status, and a saved
 * protocol entry. All writes use the shared session through Save and Update; nothing here flushes
 * or commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quanedex.Common.Storage.Blob;
using Quanedex.Entities;
using Quanedex.Entities.Enums;
using Quanedex.Oluemp.KomServer;
using Deuev.Pocos.UV;
using NHibernate;

namespace Eve.MeldeDaten
{
  public class UvStammdatenImport
  {
    #region fields
    /// <summary>
    /// Shared session that supplies the blob client's session factory and serves every query and
    /// every Save/Update call; it is not disposed here.
    /// </summary>
    private readonly ISession _session;
    private readonly Message _meldung;
    /// <summary>
    /// Null when the fileNumber constructor is used; SaveToBlobs then builds placeholder path
    /// segments instead of using the package IDs.
    /// </summary>
    private readonly IExtraPackage? _package;
    /// <summary>
    /// Copied into DateiNummer on every protocol entry; with a package it holds the package's
    /// DataName.
    /// </summary>
    private readonly string _fileNumber = null;

    #endregion

    #region ctor

    /// <summary>
    /// Chains to the string constructor with package.DataName as the file number, then keeps the
    /// package for the blob path segments; DataName is read before this body runs, so package must
    /// not be null.
    /// </summary>
    public UvStammdatenImport(ISession session, Message meldung, IExtraPackage package) : this(session, meldung, package.DataName)
    {
      _package = package;
    }

    public UvStammdatenImport(ISession session, Message meldung, string fileNumber)
    {
      _fileNumber = fileNumber;
      _session = session;
      _meldung = meldung;
    }

    #endregion

    /// <summary>
    /// The non-short-circuit | makes ExecuteImportV2 run even when ExecuteImportV1 returned true,
    /// so false|true gives true. The result is true if the message had DSSD01 or DSSD02 records.
    /// The upload runs first, so the raw text is stored even when neither list has records.
    /// </summary>
    public bool ExecuteImport()
    {
      var savedUriString = SaveToBlobs();
      var retVal = ExecuteImportV1(savedUriString);
      return retVal | ExecuteImportV2(savedUriString);
    }


    /// <summary>
    /// saves the package content to file storage
    /// </summary>
    /// <returns>Uri-String of stored file</returns>
    private string SaveToBlobs()
    {
      var simulation = _package is { } && _package.GetType().Name == "SimulationsPackage";
      var tmpGuid = Guid.NewGuid().ToString("N");

      // Without a package both segments share one GUID, giving a path such as
      // Stammdaten/NoPackage_<guid>/NoPackage_<guid>/message.txt, so uploads without a package get
      // distinct paths.
      var receiverId = _package?.ReceiverId ?? $"NoPackage_{tmpGuid}";
      var responsePackageId = _package?.ResponseId ?? $"NoPackage_{tmpGuid}";

      using var client = new BlobClient(_session.SessionFactory);
      var container = client.GetContainerReference("UV");
      var fileName = $"Stammdaten/{receiverId}/{responsePackageId}/message.txt";

      // Ensures the UV container exists before the blob reference below is uploaded to.
      container.CreateIfNotExists();
      var box = container.GetBlobReference(fileName);
      box.UploadFromStream(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(_meldung.SourceData)));

      return box.Uri.ToString();
    }

    /// <summary>
    /// Returns false only when there are no DSSD01 records; otherwise it returns true, even if no
    /// record matched any member.
    /// </summary>
    public bool ExecuteImportV1(string blobPath)
    {
      if (_meldung.DSSD01.Count == 0) return false;

      // One timestamp is shared as Rueckmeldedatum by all return messages of this call, while each
      // protocol entry takes its own DateTime.Now.
      var now = DateTime.Now;

      foreach (DSSD01 meldung in _meldung.DSSD01)
      {

        var vorgangsId = meldung.VOID;
        // Primary match: the record's VOID equals either the member's provisional or final process
        // ID; several members may match, and each gets its own return message.
        var bgMitglieder = _session.Query<BerufsgenossenschaftMitgliedsdaten>()
          .Where(x => x.VorgangsIdVorlaeufig == vorgangsId || x.VorgangsId == vorgangsId).ToList();

        // Fallback when no process ID matches: try year plus member number plus LFDNR, then the
        // same with a null LfdNr, stopping at the first query that finds anything. If both come
        // back empty, the record is skipped and no protocol entry is written.
        if (bgMitglieder.Count == 0)
        {
          var lookupExpressions = new List<System.Linq.Expressions.Expression<Func<BerufsgenossenschaftMitgliedsdaten, bool>>>
          {
            x => x.Jahr == meldung.JAHR && x.Mitgliedsnummer == meldung.MNR && x.LfdNr == meldung.LFDNR,
            x => x.Jahr == meldung.JAHR && x.Mitgliedsnummer == meldung.MNR && x.LfdNr == null
          };

          foreach (var lookupExpression in lookupExpressions)
          {
            bgMitglieder = _session.Query<BerufsgenossenschaftMitgliedsdaten>().Where(lookupExpression).ToList();
            if (bgMitglieder.Count > 0)
              break;
          }
        }

        foreach (var mitglied in bgMitglieder)
        {
          var rueckmeldung = new UVRueckmeldung
          {
            Beitragsmassstab = meldung.BEITRAG,
            Meldejahr = meldung.JAHR,
            MitglGueltigVon = meldung.MNRGVON.ToDateTimeUnspecified(),
            MitglGueltigBis = meldung.MNRGBIS.ToDateTimeUnspecified(),
            MitgliedsNr = meldung.MNR,
            LfdNr = meldung.LFDNR,
            Rueckmeldedatum = now,
            Mitgliedsdaten = mitglied,
            Gefahrentarifstellen = new List<UVRueckmeldungGTST>()
          };

          mitglied.Ruckmeldungen.Add(rueckmeldung);
          mitglied.Beitragsmassstab = rueckmeldung.Beitragsmassstab;
          // The member's LfdNr is overwritten with the reported one, so a member found by the
          // null-LfdNr fallback now carries that number, and the protocol entry copies it.
          mitglied.LfdNr = meldung.LFDNR;
          mitglied.GueltigAb = meldung.MNRGVON.ToDateTimeUnspecified();
          mitglied.GueltigBis = meldung.MNRGBIS.ToDateTimeUnspecified();

          // Only Requested members adopt the VOID as their final VorgangsId; Changed and Created
          // members just move to StammdatenVorhanden, and any other status is left unchanged.
          if (mitglied.Status == UVMessageStatus.Requested)
          {
            mitglied.Status = UVMessageStatus.StammdatenVorhanden;
            mitglied.VorgangsId = vorgangsId;
          }
          else if (mitglied.Status == UVMessageStatus.Changed || mitglied.Status == UVMessageStatus.Created)
            mitglied.Status = UVMessageStatus.StammdatenVorhanden;

          // Each tariff position is saved and linked to the return message both through its
          // Rueckmeldung reference and through the Gefahrentarifstellen list.
          foreach (DSSD01.Gefahrentarifstelle gefahrentarifstelle in meldung.GTST)
          {
            var gtst = new UVRueckmeldungGTST
            {
              Name = gefahrentarifstelle.GTSTNAME,
              Nummer = gefahrentarifstelle.GTST,
              UVBetriebsnummer = gefahrentarifstelle.BBNRGT,
              GueltigVon = gefahrentarifstelle.GTSTVON.ToDateTimeUnspecified(),
              GueltigBis = gefahrentarifstelle.GTSTBIS?.ToDateTimeUnspecified(),
              Rueckmeldung = rueckmeldung
            };

            _session.Save(gtst);
            rueckmeldung.Gefahrentarifstellen.Add(gtst);
          }

          var protokollEntry = new ProtokollUVMeldung
          {
            Beschreibung = "Die Abholung der Stammdaten wurde erfolgreich abgeschlossen.",
            Status = ProtokollUVMeldungStatus.Ok,
            Blobpfad = blobPath,
            DateiNummer = _fileNumber,
            ErstelltAm = DateTime.Now,
            Jahr = mitglied.Jahr,
            LfdNr = mitglied.LfdNr,
            Mitgliedsdaten = mitglied,
            VorgangsId = vorgangsId,
            Protokollart = ProtokollartUVMeldung.StammdatenAbholung,
            Bdelete = false
          };

          _session.Save(protokollEntry);
          _session.Save(rueckmeldung);
          _session.Update(mitglied);
        }
      }

      return true;
    }


    /// <summary>
    /// Follows the same flow as ExecuteImportV1 for DSSD02 records. These also carry a company
    /// number (UNr) with its validity dates and an end-of-responsibility flag, and their
    /// member-number validity dates may be null.
    /// </summary>
    public bool ExecuteImportV2(string blobPath)
    {
      var simulation = _package is { } && _package.GetType().Name == "SimulationsPackage";

      if (_meldung.DSSD02.Count == 0) return false;

      var now = DateTime.Now;

      foreach (DSSD02 meldung in _meldung.DSSD02)
      {
        var vorgangsId = meldung.VOID;
        var bgMitglieder = _session.Query<BerufsgenossenschaftMitgliedsdaten>()
          .Where(x => x.VorgangsIdVorlaeufig == vorgangsId || x.VorgangsId == vorgangsId).ToList();
        // Trimmed, and empty when absent; the lookups below require a non-empty UNr, so an empty
        // number matches no member by company number.
        var unternehmensnummer = meldung.UNTERNEHMENSNUMMERUNRS?.Trim() ?? string.Empty;

        if (bgMitglieder.Count == 0)
        {
          // Fallback queries match by year and LfdNr, first the reported value and then null, plus
          // either the member number or the company number. The null and empty checks stop members
          // without such a number from matching on it.
          var lookupExpressions = new List<System.Linq.Expressions.Expression<Func<BerufsgenossenschaftMitgliedsdaten, bool>>>
          {
            x => x.Jahr == meldung.JAHR && ((x.Mitgliedsnummer != null && x.Mitgliedsnummer == meldung.MNR)
          ||
          (x.UNr != null && x.UNr != "" && x.UNr == unternehmensnummer)
          )
          && x.LfdNr == meldung.LFDNR,
            x => x.Jahr == meldung.JAHR &&((x.Mitgliedsnummer != null && x.Mitgliedsnummer == meldung.MNR)
            ||
            (x.UNr != null && x.UNr != "" && x.UNr == unternehmensnummer)
            )
  && x.LfdNr == null
          };

          foreach (var lookupExpression in lookupExpressions)
          {
            bgMitglieder = _session.Query<BerufsgenossenschaftMitgliedsdaten>().Where(lookupExpression).ToList();
            if (bgMitglieder.Count > 0)
              break;
          }
        }

        foreach (var mitglied in bgMitglieder)
        {
          var rueckmeldung = new UVRueckmeldung
          {
            Beitragsmassstab = meldung.BEITRAG,
            Meldejahr = meldung.JAHR,
            MitglGueltigVon = meldung.MNRGVON == null ? new DateTime(1800, 1, 1) : meldung.MNRGVON.Value.ToDateTimeUnspecified(),
            MitglGueltigBis = meldung.MNRGBIS == null ? new DateTime(1800, 1, 1) : meldung.MNRGBIS.Value.ToDateTimeUnspecified(),
            Unternehmensnummer = unternehmensnummer,

            IstEndeZustaendigkeit = meldung.ENDZUST,
            UnternehmensnummerGueltigBis = meldung.UNRSBIS?.ToDateTimeUnspecified(),
            UnternehmensnummerGueltigVon = meldung.UNRSVON?.ToDateTimeUnspecified(),

            MitgliedsNr = meldung.MNR,
            LfdNr = meldung.LFDNR,
            Rueckmeldedatum = now,
            Mitgliedsdaten = mitglied,
            Gefahrentarifstellen = new List<UVRueckmeldungGTST>()
          };

          mitglied.Ruckmeldungen.Add(rueckmeldung);
          mitglied.Beitragsmassstab = rueckmeldung.Beitragsmassstab;
          mitglied.LfdNr = meldung.LFDNR;
          mitglied.GueltigAb = meldung.MNRGVON?.ToDateTimeUnspecified();
          mitglied.GueltigBis = meldung.MNRGBIS?.ToDateTimeUnspecified();
          // The member's UNr is always replaced, even by an empty string when the record has no
          // company number.
          mitglied.UNr = unternehmensnummer;
          mitglied.UNrGueltigAb = meldung.UNRSVON?.ToDateTimeUnspecified();
          mitglied.UNrGueltigBis = meldung.UNRSBIS?.ToDateTimeUnspecified();

          if (mitglied.Status == UVMessageStatus.Requested)
          {
            mitglied.Status = UVMessageStatus.StammdatenVorhanden;
            mitglied.VorgangsId = vorgangsId;
          }
          else if (mitglied.Status == UVMessageStatus.Changed || mitglied.Status == UVMessageStatus.Created)
            mitglied.Status = UVMessageStatus.StammdatenVorhanden;

          foreach (DSSD02.Gefahrentarifstelle gefahrentarifstelle in meldung.GTST)
          {
            var gtst = new UVRueckmeldungGTST
            {
              Name = gefahrentarifstelle.GTSTNAME,
              Nummer = gefahrentarifstelle.GTST,
              UVBetriebsnummer = gefahrentarifstelle.BBNRGT,
              GueltigVon = gefahrentarifstelle.GTSTVON.ToDateTimeUnspecified(),
              GueltigBis = gefahrentarifstelle.GTSTBIS?.ToDateTimeUnspecified(),
              Rueckmeldung = rueckmeldung
            };

            _session.Save(gtst);
            rueckmeldung.Gefahrentarifstellen.Add(gtst);
          }

          // Unlike ExecuteImportV1, Bdelete is not set here, so it keeps whatever value the entity
          // gives it by default.
          var protokollEntry = new ProtokollUVMeldung
          {
            Beschreibung = "Die Abholung der Stammdaten wurde erfolgreich abgeschlossen.",
            Status = ProtokollUVMeldungStatus.Ok,
            Blobpfad = blobPath,
            DateiNummer = _fileNumber,
            ErstelltAm = DateTime.Now,
            Jahr = mitglied.Jahr,
            LfdNr = mitglied.LfdNr,
            Mitgliedsdaten = mitglied,
            VorgangsId = vorgangsId,
            Protokollart = ProtokollartUVMeldung.StammdatenAbholung
          };

          _session.Save(protokollEntry);
          _session.Save(rueckmeldung);
          _session.Update(mitglied);
        }
      }

      return true;
    }


  }
}
