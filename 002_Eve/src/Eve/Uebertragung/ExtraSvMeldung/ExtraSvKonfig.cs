using System;
using Quanedex.Common;
using Eve.MeldeDaten;

namespace Eve.Uebertragung.ExtraSvMeldung
{
    /// <summary>
    /// The addresses of the eXTra communication servers and the program's name in the requests. The
    /// addresses are settings of the transfer method (App/&lt;appId&gt;/Uri&lt;step&gt;, for test
    /// transmissions TestUri&lt;step&gt; when it is set).
    /// </summary>
    public static class ExtraSvKonfig
    {
        internal const string AppIdGkv = "Oluemp/Extra";
        internal const string AppIdDsrv = "Oluemp/Extra/Dsrv";
        internal const string AppIdEuBp = "Oluemp/Extra/euBP";

        public static string Product => "QUANEDEX Olümp";

        public static string Manufacturer => "QUANEDEX";

        public static Uri GetUriGkv(ExtraSvStep step) => GetUri(AppIdGkv, step, false);

        public static Uri GetUriEuBp(ExtraSvStep step, bool isTest) => GetUri(AppIdEuBp, step, isTest);

        internal static Uri GetUri(string appId, ExtraSvStep step, bool isTest)
        {
            var uri = (isTest ? DConfiguration.GetAppString(appId, "TestUri" + step, null) : null)
                      ?? DConfiguration.GetAppString(appId, "Uri" + step, null);
            if (string.IsNullOrWhiteSpace(uri))
                throw new InvalidOperationException($"Für {appId} ist keine Adresse für {step} eingestellt (App/{appId}/Uri{step}).");
            return new Uri(uri);
        }

        /// <summary>
        /// A DEÜV message goes over eXTra to the GKV communication server when that server is
        /// switched on and its address is set; url is then the address for sending.
        /// </summary>
        public static bool UebertragungMoeglich(EveFileInfo file, string empfaengerBn, out string url)
        {
            url = null;
            if (!(file is MessageInfo) || string.IsNullOrWhiteSpace(empfaengerBn) || !DConfiguration.OluempActivateGkvKomServer)
                return false;

            url = DConfiguration.GetAppString(AppIdGkv, "Uri" + ExtraSvStep.SendMessage, null);
            return !string.IsNullOrWhiteSpace(url);
        }

        /// <summary>
        /// As above for the receiver of the message's communication record; meldung says why not.
        /// </summary>
        public static bool UebertragungMoeglich(MessageInfo file, out string meldung)
        {
            if (UebertragungMoeglich(file, file.Kommunikationssatz.BetriebsnummerEmpfaenger, out _))
            {
                meldung = null;
                return true;
            }

            meldung = "Die Meldung kann nicht über den GKV-Kommunikationsserver versandt werden.";
            return false;
        }
    }
}
