using System.Text;

namespace Eve.Uebertragung
{
    public class UebertragungReturnInfo
    {
        public UebertragungReturnCode Code { get; protected set; }

        public string Meldung { get; protected set; }

        public string Hinweis { get; protected set; }

        /// <summary>
        ///  Liefert einen <see cref="bool"/>-Wert, ob die Übertragungsmethode erfolgreich ihre Aufgabe ausführen konnte.
        ///  
        ///  Dazu wird geprüft, ob der <see cref="Code"/> im UebertragungReturnInfo auf einen erfolgreichen Ablauf hindeutet. Andernfalls wird <c>false</c> geliefert.
        /// </summary>
        /// <value> <c>true</c> wenn die Übertragungsnmethode erfolgreich ausgeführt wurde, <c>false</c> <see cref="Code"/> kein Erfolg bedeutet. </value>
        /// <seealso cref="Code"/>
        public bool IsSuccess
        {
            get {
                // OkMeldungVorhanden counts as success as well as Ok.
                return Code == UebertragungReturnCode.Ok || Code == UebertragungReturnCode.OkMeldungVorhanden;
            }
        }

        public UebertragungReturnInfo()
            : this(UebertragungReturnCode.None)
        {
        }

        public UebertragungReturnInfo(UebertragungReturnCode code) 
            : this(code, null, null)
        {
        }

        public UebertragungReturnInfo(UebertragungReturnCode code, string meldung, string hinweis)
        {
            Code = code;
            Meldung = meldung;
            Hinweis = hinweis;
        }
        
        /// <summary>
        /// Returns null for a null info. Example: Code TransferError, Meldung "X", Hinweis "Y"
        /// gives the heading line, "X (TransferError)", then "Y", then the connection hint.
        /// </summary>
        public static string GetFormatted(UebertragungReturnInfo info, bool withCode = true)
        {
            if (info == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            // Set for transport failures only; those get the heading line and the hint about a
            // missing internet connection.
            bool addCurl = false;
            switch (info.Code)
            {
                case UebertragungReturnCode.TransferError:
                case UebertragungReturnCode.PollingTransferError:
                case UebertragungReturnCode.UebertragungsFehler:
                    addCurl = true;
                    break;
            }

            if (addCurl)
            {
                builder.AppendLine("Datenversand / Datenabholung");
            }

            if (!string.IsNullOrWhiteSpace(info.Meldung))
            {
                builder.Append(info.Meldung);
            }

            // With withCode, the code stands alone without a message; otherwise it follows the
            // message in parentheses.
            if (withCode)
            {
                if (builder.Length == 0)
                {
                    builder.Append(info.Code);
                }
                else
                {
                    builder.Append(" (").Append(info.Code).Append(")");
                }
            }

            if (!string.IsNullOrWhiteSpace(info.Hinweis))
            {
                // The Hinweis goes on a new line after any text before it.
                if (builder.Length == 0)
                {
                    builder.Append(info.Hinweis);
                }
                else
                {
                    builder.AppendLine().Append(info.Hinweis);
                }

            }

            if (addCurl)
            {
                builder.AppendLine().Append("Mögliche Ursache: Es besteht keine Internet-Verbindung");
            }

            return builder.ToString();
        }
    }
}
