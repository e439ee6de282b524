using System;

namespace Eve.Uebertragung
{
    /// <summary>
    /// Answers a transfer in place of the server when the settings switch the simulation on.
    /// </summary>
    public interface ITransferSimulation
    {
        bool IsSimulationActive { get; }

        byte[] SimulateTransfer(Uri url, byte[] request);
    }
}
