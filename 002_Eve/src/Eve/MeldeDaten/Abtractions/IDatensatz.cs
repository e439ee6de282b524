using System;
using System.Collections.Generic;
using Deuev.Pocos;

namespace Eve.MeldeDaten.Abtractions
{
    /// <summary>A DEÜV record: its identifier (KE) and the error blocks (DBFE) attached to it.</summary>
    public interface IDatensatz
    {
        string KE { get; }
        List<DBFE> DBFE { get; }
    }

    /// <summary>The lead record (VOSZ) of a message file.</summary>
    public interface IVoszInfo
    {
        string BetriebsnummerAbsender { get; }
        string BetriebsnummerEmpfaenger { get; }
        string NameAbsender { get; }
        string Dateinummer { get; }
    }

    /// <summary>The sender/receiver data of a message file's communication header.</summary>
    public interface IDskoInfo
    {
        string BetriebsnummerEmpfaenger { get; }
        DateTime Erstellungsdatum { get; }
    }
}
