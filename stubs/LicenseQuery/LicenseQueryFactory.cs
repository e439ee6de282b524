// Stand-in for the licence query (the licence server and its client behind ILicenseQueryFactory).
// It always refuses: every query finds no licence, no seats and no modules.
using System;
using Quanedex.License.Products;

namespace Quanedex.LicenseInformation
{
    public sealed class LicenseQueryFactory : ILicenseQueryFactory
    {
        public ILicenseQuery Create(DateTime utcNow) => new RefusedLicenseQuery();

        private sealed class RefusedLicenseQuery : ILicenseQuery
        {
            public LicenseVariant OfficeVariant => LicenseVariant.None;

            public int Seats => 0;

            public bool HasModule(string module) => false;
        }
    }
}
