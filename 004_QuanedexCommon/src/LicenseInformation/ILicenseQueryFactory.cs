using System;
using Quanedex.License.Products;

namespace Quanedex.LicenseInformation
{
    /// <summary>
    /// Asks for the licence that is valid at a given time.
    /// </summary>
    public interface ILicenseQueryFactory
    {
        ILicenseQuery Create(DateTime utcNow);
    }

    /// <summary>
    /// The licence found by a query: the office variant, the number of seats and the licensed
    /// modules.
    /// </summary>
    public interface ILicenseQuery
    {
        LicenseVariant OfficeVariant { get; }

        int Seats { get; }

        bool HasModule(string module);
    }
}

namespace Quanedex.License.Products
{
    public enum LicenseVariant
    {
        /// <summary>
        /// No valid licence.
        /// </summary>
        None,
        Single,
        Standard,
        Profi,
        Enterprise,
        MigrateNow
    }
}
