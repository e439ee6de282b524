/*
 * Chooses the product; DOffice maps TalrotorLohn to Talrotor, otherwise Quanedex.
 */
namespace Quanedex.Common
{
    public enum DOfficeVariant
    {
        QuanedexOffice,
        TalrotorLohn,
    }
}
