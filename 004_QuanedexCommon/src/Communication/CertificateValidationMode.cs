namespace Quanedex.Communication
{
    /// <summary>
    /// How server certificates are checked: fail on any error, ask the user for an exception, or
    /// skip all checks.
    /// </summary>
    public enum CertificateValidationMode
    {
        FailOnErrors,
        AskForExceptions,
        SkipAllChecks,
    }
}
