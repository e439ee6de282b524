/*
 * Two status values, 1 and 2; zero matches no member.
 */
namespace Quanedex.Entities.Enums
{
    public enum DeuevMessageStatus
    {
        OrgmeldungOk = 1,
        OrgmeldungMitFehler,
    }
}
