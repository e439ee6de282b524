/*
 * Validates an Anmeldung by reading its year from the document and starting the Eric procedure
 * "LStA_" plus that year, e.g. LStA_2024; rule errors surface through EvaluateResult.
 */
using Quanedex.Elster.Eric;

using System.Xml.Linq;

namespace Eve.Elster
{
    public class ElsterAnmeldungValidation : ElsterDocumentValidation
    {
        public override void Validate(XDocument document)
        {
            var year = ElsterAnmeldungYear.GetYear(document);
            using var bearbeitung = Eric.StarteBearbeitung($"LStA_{year}");
            EvaluateResult(bearbeitung.Validierung(document).Ausfuehren());
        }
    }
}
#nullable disable
