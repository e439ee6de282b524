namespace Eve.MeldeDaten
{
    /// <summary>The transfer method decided for a message file.</summary>
    public enum UebertragungsVerfahren
    {
        None = 0,
        ExtraSvMeldung,
        ExtraSofortMeldung,
        Kks,
        ExtraElenaMeldung,
        ElsterMeldung,
        ExtraRvBea,
        ExtraGkv,
        ExtraEuBp,
    }

    /// <summary>The kind of a message file's content.</summary>
    public enum FilePayloadType
    {
        Unknown = 0,
        DskoBased,
        XmlBased,
        DataPdf,
        DataText,
        DataBinary,
        DataOther,
    }
}
