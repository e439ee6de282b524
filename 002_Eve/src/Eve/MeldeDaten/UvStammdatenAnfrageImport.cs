using System.Linq;
using Quanedex.Entities;
using Quanedex.Oluemp.KomServer;
using NHibernate;

namespace Eve.MeldeDaten
{
  /// <summary>
  /// Imports the accident insurer's reply to a master-data request (Stammdatenanfrage): a member
  /// that was requested under a provisional process id learns its member number (and company
  /// number) from the reply; then the reply is imported like any master-data reply.
  /// </summary>
  public class UvStammdatenAnfrageImport
  {
    private readonly ISession _session;
    private readonly Message _meldung;
    private readonly IExtraPackage _package;

    public UvStammdatenAnfrageImport(ISession session, Message meldung, IExtraPackage package)
    {
      _session = session;
      _meldung = meldung;
      _package = package;
    }

    public bool ExecuteImport()
    {
      foreach (var meldung in _meldung.DSSD01)
        TakeOverRequested(meldung.VOID, meldung.MNR, null);
      foreach (var meldung in _meldung.DSSD02)
        TakeOverRequested(meldung.VOID, meldung.MNR, meldung.UNTERNEHMENSNUMMERUNRS?.Trim());

      return new UvStammdatenImport(_session, _meldung, _package).ExecuteImport();
    }

    private void TakeOverRequested(string vorgangsId, string mitgliedsnummer, string unternehmensnummer)
    {
      var requested = _session.Query<BerufsgenossenschaftMitgliedsdaten>()
        .Where(x => x.VorgangsIdVorlaeufig == vorgangsId && x.Status == UVMessageStatus.Requested).ToList();
      foreach (var mitglied in requested)
      {
        mitglied.Mitgliedsnummer = mitgliedsnummer;
        if (!string.IsNullOrEmpty(unternehmensnummer))
          mitglied.UNr = unternehmensnummer;
      }
      _session.Flush();
    }
  }
}
