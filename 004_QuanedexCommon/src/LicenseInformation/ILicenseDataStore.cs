using System.IO;

namespace Quanedex.LicenseInformation
{
    /// <summary>
    /// Where the licence file is kept.
    /// </summary>
    public interface ILicenseDataStore
    {
        bool FileExists();

        Stream OpenRead();

        void Write(Stream input);
    }
}
