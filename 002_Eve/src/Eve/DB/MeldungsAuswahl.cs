using System;

namespace Eve.DB
{
    /// <summary>A selection of messages by procedure.</summary>
    [Flags]
    public enum MeldungsAuswahl
    {
        NoID = 1,
    }
}
