/*
 * Turns a MeldungsAuswahl flag value into a list of EveMeldeDatenVerfahrensKuerzel members matched
 * by name.
 */
using System;
using System.Collections.Generic;

namespace Eve.DB
{
    public static class MeldungsAuswahlToVerfahrensKuerzel
    {
        public static List<Quanedex.Entities.EveMeldeDatenVerfahrensKuerzel> GetVerfahrensKuerzel(MeldungsAuswahl auswahl)
        {
            var verfahrensKuerzel = new List<Quanedex.Entities.EveMeldeDatenVerfahrensKuerzel>();
            foreach (MeldungsAuswahl adder in Enum.GetValues(typeof(MeldungsAuswahl)))
            {
                // Only the NoID flag is looked at; when it is set, its name is parsed into the
                // procedure enum, and Enum.Parse throws if that enum has no member of that name.
                // Other set flags add nothing.
                if ((adder == MeldungsAuswahl.NoID) && ((auswahl & adder) != 0))
                {
                    string eveVerfart = adder.ToString();
                    verfahrensKuerzel.Add((Quanedex.Entities.EveMeldeDatenVerfahrensKuerzel)Enum.Parse(typeof(Quanedex.Entities.EveMeldeDatenVerfahrensKuerzel), eveVerfart));
                }
            }

            return verfahrensKuerzel;
        }

        private static bool isFlagSet(MeldungsAuswahl auswahl, MeldungsAuswahl flag)
        {
            return ((auswahl & flag) != 0);
        }
    }
}
