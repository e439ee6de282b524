using System.Reflection;

namespace Quanedex.Common.OSTC
{
    /// <summary>
    /// Names the program that talks to the trust centre; sent with every request.
    /// </summary>
    public sealed class OSTCClientInfo
    {
        public OSTCClientInfo(string product, string version)
        {
            Product = product;
            Version = version;
        }

        public string Product { get; }

        public string Version { get; }

        public static OSTCClientInfo Default { get; } =
            new OSTCClientInfo("QUANEDEX-Oluemp", typeof(OSTCClientInfo).Assembly.GetName().Version.ToString());
    }
}
