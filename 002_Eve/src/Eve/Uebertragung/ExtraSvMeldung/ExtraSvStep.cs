namespace Eve.Uebertragung.ExtraSvMeldung
{
    /// <summary>
    /// The steps of an eXTra exchange; their names also name the folders of the archived requests.
    /// </summary>
    public enum ExtraSvStep
    {
        SendMessage,
        QueryResponse,
        Acknowledge
    }
}
