// Stand-in for the result types of ERiC's managed wrapper (ELSTER, the tax administration's library):
// the items of a processing (success, rule error, hint) and the error codes of a server answer.
using System.Collections.Generic;

namespace Quanedex.Elster.Eric
{
    /// <summary>
    /// Result of a processing: ErfolgTyp, FehlerRegelpruefungTyp and HinweisTyp items in their order.
    /// </summary>
    public class EricBearbeiteVorgang
    {
        public EricBearbeiteVorgang(List<object> items) => Items = items;

        public List<object> Items { get; }
    }

    public class ErfolgTyp
    {
    }

    public class FehlerRegelpruefungTyp
    {
        public string Feldidentifikator { get; set; }
        public string RegelName { get; set; }
        public string Text { get; set; }
    }

    public class HinweisTyp
    {
        public string Feldidentifikator { get; set; }
        public string RegelName { get; set; }
        public string Text { get; set; }
    }

    public class FehlerTyp
    {
        public string Code { get; set; }
        public string Meldung { get; set; }
    }

    public class NutzdatenHeaderFehlerTyp
    {
        public List<FehlerTyp> Fehler { get; } = new List<FehlerTyp>();
    }

    public class EricAnswerErrorMessages
    {
        public FehlerTyp TransferHeaderStatus { get; set; }
        public NutzdatenHeaderFehlerTyp NutzdatenHeaderFehler { get; set; }
    }
}
