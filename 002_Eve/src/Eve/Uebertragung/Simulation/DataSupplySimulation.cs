using Quanedex.Common;

namespace Eve.Uebertragung.Simulation
{
    /// <inheritdoc />
    /// <summary>
    /// Simulation für den Datenversand für die Meldungs-Übermittlung und die SVNW-Meldungs-Übermittlung.
    /// </summary>
    public class DataSupplySimulation : TransferMethodSimulationBase
    {
        /// <inheritdoc />
        public DataSupplySimulation(string appId) : base(appId)
        {
        }

        /// <inheritdoc />
        protected override bool IsSimulationActiveInternal
            => GetSimulationSettingBool("SimulateSend");


        /// <inheritdoc />
        public override byte[] SimulateTransfer(System.Uri url, byte[] request)
            => GetSimulationSettingByteArray("SimulatedSendResult");
    }
}
