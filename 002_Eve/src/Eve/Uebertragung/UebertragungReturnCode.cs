namespace Eve.Uebertragung
{
    /// <summary>
    /// Result of a transfer. The values shared with EveMain.EveSvSendReturnCode have the same number,
    /// since EveMain casts one into the other.
    /// </summary>
    public enum UebertragungReturnCode
    {
        None = 0,
        Ok = 1,
        OkMeldungVorhanden = 3,
        ProcessingError = 4,
        TransferError = 5,
        PollingTransferError = 6,
        UebertragungsVerfahrenNichtUnterstuetzt = 11,
        EMailNichtVersendet = 12,
        HttpNichtVersendet = 13,
        UebertragungsFehler = 14
    }

    /// <summary>
    /// One transfer step (sending a transmission, fetching its answer or acknowledging answers).
    /// </summary>
    public interface IUebertragung
    {
        UebertragungReturnInfo Send();
    }

    /// <summary>
    /// Whether a transmission may be provided again, and why.
    /// </summary>
    public class InfoErneuteBereitstellung
    {
        public InfoErneuteBereitstellung(bool erlaubt, string grund)
        {
            Erlaubt = erlaubt;
            Grund = grund;
        }

        public bool Erlaubt { get; }

        public string Grund { get; }
    }
}
