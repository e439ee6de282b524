/*
 * Entity classes with NHibernate by-code mappings for the sender of online messages, receiving
 * offices, their certificates and senders' certificate stores. Members are virtual so NHibernate
 * can proxy them, and each ...Map class binds the properties to upper-case columns of one table. A
 * certificate store points to its sender through ABSENDER_ID. The sender's Mandanten bag is read
 * through the same column name on the Mandant rows.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>The sender of online messages; several Mandanten can share one (table ABSENDERONLINEVERSAND).</summary>
    public class AbsenderOnlineversand
    {
        public virtual int Id { get; set; }
        public virtual string Betriebsnummer { get; set; }
        public virtual bool IstFrau { get; set; }
        public virtual string Ansprechpartner { get; set; }
        public virtual string Name1 { get; set; }
        public virtual string Name2 { get; set; }
        public virtual string Strasse { get; set; }
        public virtual string PLZ { get; set; }
        public virtual string Ort { get; set; }
        public virtual string Email { get; set; }
        /// <summary>
        /// Starts as an empty list so a new sender can take Mandanten without a null check; a
        /// loaded sender gets NHibernate's own collection instead.
        /// </summary>
        public virtual ICollection<Mandant> Mandanten { get; set; } = new List<Mandant>();
    }

    public class AbsenderOnlineversandMap : ClassMapping<AbsenderOnlineversand>
    {
        public AbsenderOnlineversandMap()
        {
            Table("ABSENDERONLINEVERSAND");
            // With the Assigned generator NHibernate never fills this ID, so it has to be set
            // before the sender is saved, unlike the other tables here, which draw from EVE_ID.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            Property(x => x.Betriebsnummer, m => m.Column("BETRIEBSNUMMER"));
            Property(x => x.IstFrau, m => m.Column("ISTFRAU"));
            Property(x => x.Ansprechpartner, m => m.Column("ANSPRECHPARTNER"));
            Property(x => x.Name1, m => m.Column("NAME1"));
            Property(x => x.Name2, m => m.Column("NAME2"));
            Property(x => x.Strasse, m => m.Column("STRASSE"));
            Property(x => x.PLZ, m => m.Column("PLZ"));
            Property(x => x.Ort, m => m.Column("ORT"));
            Property(x => x.Email, m => m.Column("EMAIL"));
            // Inverse: NHibernate leaves ABSENDER_ID to the Mandant end, so adding to this bag
            // alone writes nothing; with no cascade set, Mandanten are also not saved through
            // their sender.
            Bag(x => x.Mandanten, m => { m.Key(k => k.Column("ABSENDER_ID")); m.Inverse(true); }, r => r.OneToMany());
        }
    }

    /// <summary>A receiving office of the insurers (table ANNAHMESTELLE).</summary>
    public class Annahmestelle
    {
        public virtual int Id { get; set; }
        public virtual string Betriebsnummer { get; set; }
        public virtual string Name1 { get; set; }
        public virtual string Email { get; set; }
        public virtual System.DateTime? GueltigBis { get; set; }
    }

    public class AnnahmestelleMap : ClassMapping<Annahmestelle>
    {
        public AnnahmestelleMap()
        {
            Table("ANNAHMESTELLE");
            // EVE_ID also feeds the other EVE tables, so IDs are unique across them but have gaps
            // within any one table.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            Property(x => x.Betriebsnummer, m => m.Column("BETRIEBSNUMMER"));
            Property(x => x.Name1, m => m.Column("NAME1"));
            Property(x => x.Email, m => m.Column("EMAIL"));
            Property(x => x.GueltigBis, m => m.Column("GUELTIGBIS"));
        }
    }

    /// <summary>A receiving office's certificate, the DER data as hex text (table EVEANNAHMEAGV).</summary>
    public class EveAnnahmeAgv
    {
        public virtual int Id { get; set; }
        public virtual string AgvCert { get; set; }
    }

    public class EveAnnahmeAgvMap : ClassMapping<EveAnnahmeAgv>
    {
        public EveAnnahmeAgvMap()
        {
            Table("EVEANNAHMEAGV");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            // StringClob keeps the hex text in a character CLOB, so long certificates need no
            // length limit.
            Property(x => x.AgvCert, m => { m.Column("AGVCERT"); m.Type(NHibernate.NHibernateUtil.StringClob); });
        }
    }

    /// <summary>A certificate (with key and password) of a sender (table EVECERTSTORE).</summary>
    public class EveCertStore
    {
        public virtual int CertStoreId { get; set; }
        /// <summary>
        /// A many-to-one through ABSENDER_ID; by NHibernate's default it loads as a lazy proxy, so
        /// it must be read while its session is open.
        /// </summary>
        public virtual AbsenderOnlineversand Absender { get; set; }
        public virtual string CertStoreType { get; set; }
        public virtual EveCertStoreStatus Status { get; set; }
        public virtual byte[] CertStoreBlob { get; set; }
        public virtual byte[] CertStoreKey { get; set; }
        public virtual string CertStorePwd { get; set; }
        public virtual string CertStoreBn { get; set; }
        public virtual byte[] CertStoreP10 { get; set; }
        /// <summary>The trust centre's order number of the application (pending entries).</summary>
        public virtual string CertStoreOrderId { get; set; }
    }

    public class EveCertStoreMap : ClassMapping<EveCertStore>
    {
        public EveCertStoreMap()
        {
            Table("EVECERTSTORE");
            // The key property is CertStoreId, but its column is ID like the other tables.
            Id(x => x.CertStoreId, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Absender, m => m.Column("ABSENDER_ID"));
            Property(x => x.CertStoreType, m => m.Column("CERTSTORETYPE"));
            // Stored as the enum's number, so a new store starts Active (0) and CsrInfo is written
            // as 1.
            Property(x => x.Status, m => m.Column("STATUS"));
            // BinaryBlob puts certificate, key and request bytes into BLOB columns, so their size
            // isn't bounded by a binary column length.
            Property(x => x.CertStoreBlob, m => { m.Column("CERTSTOREBLOB"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.CertStoreKey, m => { m.Column("CERTSTOREKEY"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.CertStorePwd, m => m.Column("CERTSTOREPWD"));
            Property(x => x.CertStoreBn, m => m.Column("CERTSTOREBN"));
            Property(x => x.CertStoreP10, m => { m.Column("CERTSTOREP10"); m.Type(NHibernate.NHibernateUtil.BinaryBlob); });
            Property(x => x.CertStoreOrderId, m => m.Column("CERTSTOREORDERID"));
        }
    }
}
