namespace Quanedex.Global
{
    /// <summary>
    /// The environment the program works in: real data, test data, the ITSG test portal, or a
    /// development build.
    /// </summary>
    public enum OfficeEnvironment
    {
        Production,
        Test,
        itsgTestPortal,
        Development,
    }
}
