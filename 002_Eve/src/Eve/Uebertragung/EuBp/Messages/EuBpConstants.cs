/*
 * Holds the eXTra profile identifier set on euBP transport requests.
 */
namespace Eve.Uebertragung.EuBp.Messages
{
    internal static class EuBpConstants
    {
        public static readonly string Profile = "http://www.extra-standard.de/profile/EUBPDRV/1.0";
    }
}
