/*
 * Validates a document with the fixed Eric procedure "ElsterLohn"; EvaluateResult throws when the
 * check reports rule errors.
 */
using Quanedex.Elster.Eric;

using System.Xml.Linq;

namespace Eve.Elster
{
    public class ElsterLohnValidation : ElsterDocumentValidation
    {
        public override void Validate(XDocument document)
        {
            using var bearbeitung = Eric.StarteBearbeitung("ElsterLohn");
            EvaluateResult(bearbeitung.Validierung(document).Ausfuehren());
        }
    }
}
#nullable disable
