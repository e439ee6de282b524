using Quanedex.Common;

namespace Eve.Uebertragung.Simulation
{
    /// <inheritdoc />
    /// <summary>
    /// Simulation für das Abholen von Quittungen für die Meldungs-Übermittlung und die SVNW-Meldungs-Übermittlung
    /// </summary>
    public class DataRequestSimulation : TransferMethodSimulationBase
    {
        /// <inheritdoc />
        public DataRequestSimulation(string appId) : base(appId)
        {
        }

        /// <inheritdoc />
        protected override bool IsSimulationActiveInternal
            => GetSimulationSettingBool("SimulateReceive");

        /// <inheritdoc />
        public override byte[] SimulateTransfer(System.Uri url, byte[] request)
            => GetSimulationSettingByteArray("SimulatedReceiveResult");
    }
}
