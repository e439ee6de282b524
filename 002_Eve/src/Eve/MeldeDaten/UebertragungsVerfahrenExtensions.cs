/*
 * Translates the transfer method decided for a message file into the method a transmission is
 * stored with, through one switch. It reads no state and needs no call order. Any value without a
 * case, None included, maps to Unknown.
 */
using Quanedex.Entities;

namespace Eve.MeldeDaten
{
    public static class UebertragungsVerfahrenExtensions
    {
        /// <summary>The transfer method a transmission is stored with for the method decided for its file.</summary>
        public static EveUebertragungsVerfahren ToEveUebertragungsVerfahren(this UebertragungsVerfahren verfahren)
        {
            switch (verfahren)
            {
                case UebertragungsVerfahren.ExtraSvMeldung:
                    // UebertragungFactory decides on sending whether the GKV server or the DSRV takes it.
                    return EveUebertragungsVerfahren.EveUvGkvKomServer;
                case UebertragungsVerfahren.ExtraSofortMeldung:
                    return EveUebertragungsVerfahren.Dsrv;
                // Kks maps to the same stored method as ExtraSvMeldung, so the stored value alone
                // does not tell the two apart.
                case UebertragungsVerfahren.Kks:
                    return EveUebertragungsVerfahren.EveUvGkvKomServer;
                case UebertragungsVerfahren.ExtraElenaMeldung:
                    return EveUebertragungsVerfahren.EveUvElena;
                case UebertragungsVerfahren.ElsterMeldung:
                    return EveUebertragungsVerfahren.EveUvProtokollElster;
                case UebertragungsVerfahren.ExtraRvBea:
                    return EveUebertragungsVerfahren.Org;
                case UebertragungsVerfahren.ExtraGkv:
                    return EveUebertragungsVerfahren.Gkv;
                case UebertragungsVerfahren.ExtraEuBp:
                    return EveUebertragungsVerfahren.EUBP;
                // Unknown also covers integers cast into the enum that have no named member.
                default:
                    return EveUebertragungsVerfahren.Unknown;
            }
        }
    }
}
