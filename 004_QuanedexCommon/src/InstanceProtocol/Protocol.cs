namespace Quanedex.Common.InstanceProtocol
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Provides definitions for generic data needed for the Protocol.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Marker text written at the start and end of an object in a protocol. These are plain
        /// static fields, so any code can reassign them.
        /// </summary>
        public static string BeginObject = "BeginObject";

        public static string EndObject = "EndObject";

        /// <summary>
        /// Separator lines. The starred one is longer than the dashed one.
        /// </summary>
        public static string Trennlinie = "------------------------------------------------------------";

        public static string TrennlinieStern = "********************************************************************************";

        /// <summary>
        ///     The types of Protocol which can appear in InstanceProtocol.
        ///     Ids need to dinstict for read/write-process and stay constant.
        /// </summary>
        public enum ProtokollArt
        {
            /// <summary>
            ///     Fehlerprotokoll Import von Beitragsdateien
            /// </summary>
            Beitragssatzdatei = 0,

            /// <summary>
            ///     Fehlerprotokoll der Aufrollung.
            /// </summary>
            Aufrollung = 1,

            /// <summary>
            ///     Fehlerprotokoll für Abrechnung.
            /// </summary>
            Abrechnung = 2,

            /// <summary>
            ///     Fehlerprotokoll ELStAM
            /// </summary>
            ELStAM_Protokoll = 3,

            /// <summary>
            ///     Fehlerprotokoll Rückmeldungen
            /// </summary>
            Rueckmeldungen = 4,

            /// <summary>
            ///     Fehlerprotokoll Abrechnung, Hinweise Schätzung.
            /// </summary>
            Schaetzung = 5,

            /// <summary>
            ///     Anwendungsprotokoll für die Module.
            /// </summary>
            Anwendungsprotokoll = 6,

            /// <summary>
            ///     Systemwechsel-Protokoll. Hier sind vermerkt, wann ein Systemwechsler statt fand, seit wann es ein Inaktiv gibt.
            /// </summary>
            Systemwechsel = 7
        }

        /// <summary>
        /// Maps fixed origin ids to display names. Keys must stay constant because they identify an
        /// origin. A duplicate key would throw from Add while the static initializer runs, so the
        /// type could not load. Entries can still be added or removed through the returned
        /// dictionary.
        /// </summary>
        public static Dictionary<Guid, string> ProtocolOriginsList { get; private set; } = new Dictionary<Guid, string>
        {
            { new Guid("d7256721-5eb9-a88d-e10d-1e418770cc79"), "Scheduler" },
            { new Guid("89bb2f4c-08cd-28be-cdba-2b3d3adf44e1"), "PDF-Mailer" },
            { new Guid("d9f0e280-e619-5439-1250-425d8e331f4b"), "PDF-Importer" },
            { new Guid("e778b3e3-7127-f47c-5346-512251e150cd"), "Wochenzettel-Importer" },
            { new Guid("d3fb8996-8ede-4931-9024-bcc90b8c7e52"), "Beitragssatzdatei" },
            { new Guid("2229b26e-825b-49a2-9331-87167c1620b8"), "Aufrollung" },
            { new Guid("1c03c123-201e-477c-80d2-1b5f8444d3bd"), "Abrechnung (Quick-Modus)" },
            { new Guid("57cfa43a-bf77-4f63-952d-f5c38db13ba7"), "ELStAM-Protokoll" },
            { new Guid("0ccd1146-0fbf-4d6e-b934-68c9ba1967c1"), "AAG - Rückmeldungen" },
            { new Guid("12be359d-db6d-4a8a-ae0f-4b4dd8e951d4"), "Abrechnung (Hinweise/Schätzung)" },
            { new Guid("0c07c93a-77ba-4e01-a6c8-4537f829acbc"), "Anwendungsprotokoll" },
            { new Guid("198749fb-d8c7-4ec6-9c17-c30cd2c91bb8"), "Systemwechsel" },
        };
    }
}
