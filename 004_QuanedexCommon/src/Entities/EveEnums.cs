/*
 * Enums of the transmission, import, certificate and reply entities. Members without explicit
 * values are numbered from the one before them. NHibernate's default enum mapping stores these
 * numbers, so inserting or reordering members changes what stored rows mean.
 */
using System;

namespace Quanedex.Entities
{
    /// <summary>How a transmission is transferred (stored on EveDatenSendung.Verfahren).</summary>
    public enum EveUebertragungsVerfahren
    {
        /// <summary>
        /// Counted from 0 one by one: Online is 7, Extra13 is 18 and XMeldung is 25.
        /// </summary>
        Unknown = 0,
        Gkv,
        Dsrv,
        DEVO,
        Org,
        Stapel,
        Internet,
        Online,
        OnlineSonstige,
        NoveltyCenter,
        Firmenmantelverfahren,
        VerbindungGbaServer,
        EveUvElena,
        EveUvProtokollElster,
        EveUvGkvKomServer,
        EveUvSvAntrag,
        EveUvSvMeldung,
        EveUvExtraCrypt,
        Extra13,
        EBp,
        EUBP,
        COMPANION,
        EDidEbikuSofortmeldung,
        EDidEbikuSofortmeldungOverExtra,
        KSV,
        XMeldung,
    }

    public enum EveVersandStatus
    {
        /// <summary>
        /// Neu is 0, so a new EveDatenSendung starts there.
        /// </summary>
        Neu = 0,
        Prepared,
        Sent,
        DatenError,
        Sended,
        Versendet,
        Fehlgeschlagen,
        Final1,
        InArbeit,
        InBearbeitung,
        Response,
        ResponseWithWarnings,
        TEST_InBearbeitung,
        Verarbeitet,
        Versandabbruch,
        ZumAbrufBereit,
        ZumVersandBereit,
    }

    public enum EveImportStatus
    {
        Created = 0,
        Done,
        Error,
    }

    public enum EveCertStoreStatus
    {
        /// <summary>
        /// Active being 0 makes it the state of a new EveCertStore; Expired and Unknown follow as 2
        /// and 3.
        /// </summary>
        Active = 0,
        CsrInfo = 1,
        Expired,
        Unknown,
    }

    /// <summary>
    /// The kind of a stored certificate. <see cref="Certificate"/> is the sender's ITSG certificate.
    /// </summary>
    public enum CertStoreEntryType
    {
        Certificate = 0,
        Elster,
        EveCert,
    }

    /// <summary>Origin of a social-insurance number record (EveSvnr).</summary>
    public enum DatenHerkunft
    {
        Fitas = 0,
        Unkorrekt,
        EigeneArbeitnehmer,
        Server,
    }

    public enum FirmaRueckmeldungTyp
    {
        /// <summary>
        /// DSRA01 is 0, and the others follow up to MeldeDatenAnfrage at 5.
        /// </summary>
        DSRA01 = 0,
        DSRA02,
        DSKK,
        DBBM,
        ElterngeldAnfrage,
        MeldeDatenAnfrage,
    }

    public enum FirmaRueckmeldungStatus
    {
        /// <summary>
        /// The only member is 1, so the default value 0 has no name.
        /// </summary>
        Uebernommen = 1,
    }

    public enum UVMessageStatus
    {
        Created = 0,
        Requested,
        Changed,
        StammdatenVorhanden,
    }

    public enum ProtokollUVMeldungStatus
    {
        Ok = 0,
    }

    public enum ProtokollartUVMeldung
    {
        StammdatenAbholung = 0,
    }

    public enum EveUebertragungsArt
    {
        Versand = 0,
        Sendung,
        Produktiv,
        Abholung,
    }

    public enum EveExtraInformationStep
    {
        /// <summary>
        /// Steps are numbered from 0 (MessageCreated) to 5 (AckInformation).
        /// </summary>
        MessageCreated = 0,
        Anliefern,
        Submitted,
        Requested,
        QueryResponseInformation,
        AckInformation,
    }

    /// <summary>What to do with an imported data file that is already present.</summary>
    public enum ImportAction
    {
    }
}
