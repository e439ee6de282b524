using Quanedex.Entities;

namespace QUANEDEX.Olump
{
    /// <summary>
    /// What the configuration pages work on: the sender of the online transmission and the name of
    /// the current company.
    /// </summary>
    public class ConfigData
    {
        public AbsenderOnlineversand Absender { get; set; }

        public string CurrentCompanyName { get; set; }
    }
}
