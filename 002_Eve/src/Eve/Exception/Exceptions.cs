namespace Eve.Exception
{
    /// <summary>An error in encrypting, decrypting or loading a certificate.</summary>
    public class CryptException : EveException
    {
        public CryptException(string message) : base(message)
        {
        }

        public CryptException(string message, System.Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>An error in the certificate store (EveCertStore).</summary>
    public class CertStoreException : EveException
    {
        public CertStoreException(string message) : base(message)
        {
        }

        public CertStoreException(string message, System.Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>An ELSTER transmission that cannot be processed as asked.</summary>
    public class ElsterException : EveException
    {
        public ElsterException(string message) : base(message)
        {
        }
    }
}

namespace Eve.Exception.Elena
{
    /// <summary>A refused send, with the server's message and a hint for the user.</summary>
    public class ElenaSendException : EveException
    {
        public ElenaSendException(string meldung, string hinweis) : base(meldung)
        {
            Meldung = meldung;
            Hinweis = hinweis;
        }

        public string Meldung { get; }

        public string Hinweis { get; }
    }
}
