#nullable disable
using System;
using System.Runtime.Serialization;
using Quanedex.Elster.Eric;

namespace Eve.Exception
{
    /// <summary>
    /// One rule error or hint that ERiC reports for an ELSTER document; the message names the field.
    /// </summary>
    [Serializable]
    public class ElsterValidationException : EveException
    {
        public ElsterValidationException(FehlerRegelpruefungTyp fehler) : base(GetMessage(fehler.Feldidentifikator, fehler.Text))
        {
        }

        public ElsterValidationException(HinweisTyp hinweis) : base(GetMessage(hinweis.Feldidentifikator, hinweis.Text))
        {
        }

        protected ElsterValidationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        private static string GetMessage(string feld, string text) => string.IsNullOrEmpty(feld) ? text : $"{text} ({feld})";
    }
}
