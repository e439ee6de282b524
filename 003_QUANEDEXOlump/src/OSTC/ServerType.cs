namespace Quanedex.Common.OSTC
{
    /// <summary>
    /// The trust centre's system an OSTC client talks to.
    /// </summary>
    public enum ServerType
    {
        Production,
        Test
    }
}
