using System;
using System.IO;
using Quanedex.Common;

namespace Eve.Uebertragung.Simulation
{
    /// <inheritdoc />
    /// <summary>
    /// Basis-Klasse für Übertragungssimulationen.
    /// </summary>
    public abstract class TransferMethodSimulationBase : ITransferSimulation
    {
        #region Constructor

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="TransferMethodSimulationBase"/> Klasse.
        /// </summary>
        /// <param name="appId">Konfigurationsschlüssel für die Übertragungsmethode.</param>
        public TransferMethodSimulationBase(string appId)
        {
            AppId = appId;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Konfigurations-Schlüssel für die Übertragungs-Methode
        /// </summary>
        public string AppId { get; private set; }

        /// <summary>
        /// Abstrakte Eigenschaft, ob eine Simulation für die Übertragungs-Methode aktiviert ist.
        /// </summary>
        protected abstract bool IsSimulationActiveInternal { get; }

        /// <inheritdoc />
        protected bool IsSimulationGloballyActive
            => GetSimulationSettingBool("Simulate");

        /// <summary>
        /// Globale Simulations-Einstellungen
        /// </summary>
        public bool IsSimulationActive
            => IsSimulationGloballyActive && IsSimulationActiveInternal;

        #endregion

        #region Methods

        /// <inheritdoc />
        public abstract byte[] SimulateTransfer(Uri url, byte[] request);

        /// <summary>
        /// Gibt den Wert einer Konfigurationseinstellung zur Methode zurück.
        /// </summary>
        /// <param name="key">Der gesuchte Konfigurations-Schlüssel.</param>
        /// <param name="defaultValue">Ein Standardwert, falls die Konfigurations-Einstellung noch nicht abgelegt ist.</param>
        /// <returns>Wert der Konfigurations-Einstellung.</returns>
        protected bool GetSimulationSettingBool(string key, bool defaultValue = false)
            => DConfiguration.GetAppBool(AppId, key, defaultValue);

        /// <summary>
        /// Gibt den Wert einer Konfigurationseinstellung zur Methode zurück.
        /// </summary>
        /// <param name="key">Der gesuchte Konfigurations-Schlüssel.</param>
        /// <param name="defaultValue">Ein Standardwert, falls die Konfigurations-Einstellung noch nicht abgelegt ist.</param>
        /// <returns>Wert der Konfigurations-Einstellung.</returns>
        protected byte[] GetSimulationSettingByteArray(string key, byte[] defaultValue = null)
        {
            // The setting may hold raw bytes, a file path, or Base64 text; they are checked in
            // this order.
            var result = DConfiguration.GetObject("App/" + AppId, key);

            if (result is byte[] bytes)
            {
                return bytes;
            }

            // Any other non-string value makes this cast throw InvalidCastException.
            var fileName = (string)result;

            if (string.IsNullOrEmpty(fileName))
            {
                return defaultValue;
            }

            // A string that is no existing file is decoded as Base64 and throws FormatException if
            // it is not valid Base64.
            if (File.Exists(fileName))
            {
                return File.ReadAllBytes(fileName);
            }

            return Convert.FromBase64String(fileName);
        }

        #endregion
    }
}
