namespace Eve.MeldeDaten.Import
{
    /// <summary>The outcome of an import.</summary>
    public enum ImportStatus
    {
        Ok = 0,
        Error,
    }
}
