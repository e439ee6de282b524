namespace Quanedex.Entities.Settings
{
    public enum ElsterAuthenticationMode
    {
        EveSystem = 0,
        EveLocal,
        SmartCard,
    }

    /// <summary>How ELSTER messages are signed.</summary>
    public class ElsterSettings
    {
        public virtual ElsterAuthenticationMode Mode { get; set; }
        public virtual ElsterSignatureCertificate SignatureCertificate { get; set; }
    }

    /// <summary>The smart card that signs ELSTER messages, by its PKCS#11 driver.</summary>
    public class ElsterSignatureCertificate
    {
        public virtual string Driver { get; set; }
    }
}
