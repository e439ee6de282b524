using System.IO;

namespace Deuev.Mappings
{
    /// <summary>The BeanIO mapping of the DEÜV records (embedded resource Meldungen.xml).</summary>
    public static class Meldungen
    {
        public static Stream LoadMeldungen()
        {
            return typeof(Meldungen).Assembly.GetManifestResourceStream("Deuev.Mappings.Meldungen.xml");
        }
    }
}
