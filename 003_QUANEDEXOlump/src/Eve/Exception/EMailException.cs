namespace Eve.Exception
{
    /// <summary>
    /// Sending a mail failed; <see cref="Code"/> tells where.
    /// </summary>
    public class EMailException : EveException
    {
        public EMailException(string message, int code) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
