using Quanedex.Common;

namespace Eve.Uebertragung.Simulation
{
    /// <inheritdoc />
    /// <summary>
    /// Simulation für das Quittieren für die Meldungs-Übermittlung und die SVNW-Meldungs-Übermittlung
    /// </summary>
    public class DataAcknowledgeSimulation : TransferMethodSimulationBase
    {
        /// <inheritdoc />
        public DataAcknowledgeSimulation(string appId) : base(appId)
        {
        }

        /// <inheritdoc />
        protected override bool IsSimulationActiveInternal
            => GetSimulationSettingBool("SimulateAcknowledge");

        /// <inheritdoc />
        public override byte[] SimulateTransfer(System.Uri url, byte[] request)
            => GetSimulationSettingByteArray("SimulatedAcknowledgeResult");
    }
}
