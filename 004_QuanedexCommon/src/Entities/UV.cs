/*
 * Stores a company's yearly accident-insurer membership, the replies reported back for it, the
 * hazard tariff entries of each reply and the protocol entries of the exchange. Each is a plain
 * entity with a by-code NHibernate mapping. The membership is the root: a reply and a protocol
 * entry point to it through the column MITGLIEDSDATEN_ID, and a tariff entry points to its reply
 * through RUECKMELDUNG_ID. Saving a membership cascades to its replies, but not further down to
 * their tariff entries. A membership keeps an ID the caller assigns, while the other three tables
 * draw theirs from the shared sequence EVE_ID.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Quanedex.Entities
{
    /// <summary>A company's membership of an accident insurer (Berufsgenossenschaft) per year (table BGMITGLIEDSDATEN).</summary>
    public class BerufsgenossenschaftMitgliedsdaten
    {
        /// <summary>
        /// Mapped with the Assigned generator, so the caller must set it before the first save;
        /// NHibernate does not produce it.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual string VorgangsId { get; set; }
        public virtual string VorgangsIdVorlaeufig { get; set; }
        public virtual int Jahr { get; set; }
        public virtual string Mitgliedsnummer { get; set; }
        public virtual int? LfdNr { get; set; }
        public virtual string UNr { get; set; }
        public virtual DateTime? UNrGueltigAb { get; set; }
        public virtual DateTime? UNrGueltigBis { get; set; }
        public virtual string Beitragsmassstab { get; set; }
        public virtual DateTime? GueltigAb { get; set; }
        public virtual DateTime? GueltigBis { get; set; }
        public virtual UVMessageStatus Status { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new membership can take replies before it is saved; on
        /// load NHibernate puts its own collection here.
        /// </summary>
        public virtual IList<UVRueckmeldung> Ruckmeldungen { get; set; } = new List<UVRueckmeldung>();
    }

    /// <summary>
    /// Maps one property per column of BGMITGLIEDSDATEN, each column named after its property in
    /// capitals.
    /// </summary>
    public class BerufsgenossenschaftMitgliedsdatenMap : ClassMapping<BerufsgenossenschaftMitgliedsdaten>
    {
        public BerufsgenossenschaftMitgliedsdatenMap()
        {
            Table("BGMITGLIEDSDATEN");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Assigned); });
            Property(x => x.VorgangsId, m => m.Column("VORGANGSID"));
            Property(x => x.VorgangsIdVorlaeufig, m => m.Column("VORGANGSIDVORLAEUFIG"));
            Property(x => x.Jahr, m => m.Column("JAHR"));
            Property(x => x.Mitgliedsnummer, m => m.Column("MITGLIEDSNUMMER"));
            Property(x => x.LfdNr, m => m.Column("LFDNR"));
            Property(x => x.UNr, m => m.Column("UNR"));
            Property(x => x.UNrGueltigAb, m => m.Column("UNRGUELTIGAB"));
            Property(x => x.UNrGueltigBis, m => m.Column("UNRGUELTIGBIS"));
            Property(x => x.Beitragsmassstab, m => m.Column("BEITRAGSMASSSTAB"));
            Property(x => x.GueltigAb, m => m.Column("GUELTIGAB"));
            Property(x => x.GueltigBis, m => m.Column("GUELTIGBIS"));
            Property(x => x.Status, m => m.Column("STATUS"));
            // Inverse: the reply's own Mitgliedsdaten reference writes MITGLIEDSDATEN_ID, so a
            // reply added here must also have that reference set, or it is stored without its
            // membership. Cascade.All saves, updates and deletes the replies together with the
            // membership.
            Bag(x => x.Ruckmeldungen, m => { m.Key(k => k.Column("MITGLIEDSDATEN_ID")); m.Inverse(true); m.Cascade(Cascade.All); }, r => r.OneToMany());
        }
    }

    /// <summary>The master data an accident insurer reported back for a membership (table UVRUECKMELDUNG).</summary>
    public class UVRueckmeldung
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// The owning side of the link to the membership; the membership's reply list is loaded
        /// through this column.
        /// </summary>
        public virtual BerufsgenossenschaftMitgliedsdaten Mitgliedsdaten { get; set; }
        public virtual string Beitragsmassstab { get; set; }
        public virtual int Meldejahr { get; set; }
        public virtual DateTime MitglGueltigVon { get; set; }
        public virtual DateTime MitglGueltigBis { get; set; }
        public virtual string MitgliedsNr { get; set; }
        public virtual int? LfdNr { get; set; }
        public virtual DateTime Rueckmeldedatum { get; set; }
        public virtual string Unternehmensnummer { get; set; }
        public virtual DateTime? UnternehmensnummerGueltigVon { get; set; }
        public virtual DateTime? UnternehmensnummerGueltigBis { get; set; }
        public virtual bool IstEndeZustaendigkeit { get; set; }
        /// <summary>
        /// Not covered by any cascade, so each tariff entry has to be saved on its own, with its
        /// Rueckmeldung set.
        /// </summary>
        public virtual IList<UVRueckmeldungGTST> Gefahrentarifstellen { get; set; } = new List<UVRueckmeldungGTST>();
    }

    public class UVRueckmeldungMap : ClassMapping<UVRueckmeldung>
    {
        public UVRueckmeldungMap()
        {
            Table("UVRUECKMELDUNG");
            // IDs come from the database sequence EVE_ID, which the tariff and protocol tables use
            // as well, so no two rows of these three tables get the same ID from it.
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Mitgliedsdaten, m => m.Column("MITGLIEDSDATEN_ID"));
            Property(x => x.Beitragsmassstab, m => m.Column("BEITRAGSMASSSTAB"));
            Property(x => x.Meldejahr, m => m.Column("MELDEJAHR"));
            Property(x => x.MitglGueltigVon, m => m.Column("MITGLGUELTIGVON"));
            Property(x => x.MitglGueltigBis, m => m.Column("MITGLGUELTIGBIS"));
            Property(x => x.MitgliedsNr, m => m.Column("MITGLIEDSNR"));
            Property(x => x.LfdNr, m => m.Column("LFDNR"));
            Property(x => x.Rueckmeldedatum, m => m.Column("RUECKMELDEDATUM"));
            Property(x => x.Unternehmensnummer, m => m.Column("UNTERNEHMENSNUMMER"));
            // The two validity columns are named UNRGUELTIGVON and UNRGUELTIGBIS, not after the
            // property, so SQL written by hand must use these column names.
            Property(x => x.UnternehmensnummerGueltigVon, m => m.Column("UNRGUELTIGVON"));
            Property(x => x.UnternehmensnummerGueltigBis, m => m.Column("UNRGUELTIGBIS"));
            Property(x => x.IstEndeZustaendigkeit, m => m.Column("ISTENDEZUSTAENDIGKEIT"));
            // Inverse and without cascade: the tariff entry's Rueckmeldung reference writes
            // RUECKMELDUNG_ID, and saving or deleting a reply leaves its tariff entries untouched.
            Bag(x => x.Gefahrentarifstellen, m => { m.Key(k => k.Column("RUECKMELDUNG_ID")); m.Inverse(true); }, r => r.OneToMany());
        }
    }

    /// <summary>A hazard tariff entry of a reported membership (table UVRUECKMELDUNGGTST).</summary>
    public class UVRueckmeldungGTST
    {
        public virtual int Id { get; set; }
        public virtual UVRueckmeldung Rueckmeldung { get; set; }
        public virtual string Name { get; set; }
        public virtual string Nummer { get; set; }
        public virtual string UVBetriebsnummer { get; set; }
        public virtual DateTime GueltigVon { get; set; }
        public virtual DateTime? GueltigBis { get; set; }
    }

    public class UVRueckmeldungGTSTMap : ClassMapping<UVRueckmeldungGTST>
    {
        public UVRueckmeldungGTSTMap()
        {
            Table("UVRUECKMELDUNGGTST");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            // The only link from a tariff entry to its reply; the reply's Gefahrentarifstellen
            // list is read through this column.
            ManyToOne(x => x.Rueckmeldung, m => m.Column("RUECKMELDUNG_ID"));
            Property(x => x.Name, m => m.Column("NAME"));
            Property(x => x.Nummer, m => m.Column("NUMMER"));
            Property(x => x.UVBetriebsnummer, m => m.Column("UVBETRIEBSNUMMER"));
            Property(x => x.GueltigVon, m => m.Column("GUELTIGVON"));
            Property(x => x.GueltigBis, m => m.Column("GUELTIGBIS"));
        }
    }

    /// <summary>A protocol entry of a UV master data exchange (table PROTOKOLLUVMELDUNG).</summary>
    public class ProtokollUVMeldung
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// The membership maps no list of its protocol entries, so they are reached only by
        /// querying this table.
        /// </summary>
        public virtual BerufsgenossenschaftMitgliedsdaten Mitgliedsdaten { get; set; }
        public virtual string Beschreibung { get; set; }
        public virtual ProtokollUVMeldungStatus Status { get; set; }
        public virtual ProtokollartUVMeldung Protokollart { get; set; }
        public virtual string Blobpfad { get; set; }
        public virtual string DateiNummer { get; set; }
        public virtual DateTime ErstelltAm { get; set; }
        public virtual int Jahr { get; set; }
        public virtual int? LfdNr { get; set; }
        public virtual string VorgangsId { get; set; }
        public virtual bool Bdelete { get; set; }
    }

    public class ProtokollUVMeldungMap : ClassMapping<ProtokollUVMeldung>
    {
        public ProtokollUVMeldungMap()
        {
            Table("PROTOKOLLUVMELDUNG");
            Id(x => x.Id, m => { m.Column("ID"); m.Generator(Generators.Sequence, g => g.Params(new { sequence = "EVE_ID" })); });
            ManyToOne(x => x.Mitgliedsdaten, m => m.Column("MITGLIEDSDATEN_ID"));
            // The only column in these mappings with a length set; all the others keep
            // NHibernate's default.
            Property(x => x.Beschreibung, m => { m.Column("BESCHREIBUNG"); m.Length(1000); });
            Property(x => x.Status, m => m.Column("STATUS"));
            Property(x => x.Protokollart, m => m.Column("PROTOKOLLART"));
            Property(x => x.Blobpfad, m => m.Column("BLOBPFAD"));
            Property(x => x.DateiNummer, m => m.Column("DATEINUMMER"));
            Property(x => x.ErstelltAm, m => m.Column("ERSTELLTAM"));
            Property(x => x.Jahr, m => m.Column("JAHR"));
            Property(x => x.LfdNr, m => m.Column("LFDNR"));
            Property(x => x.VorgangsId, m => m.Column("VORGANGSID"));
            Property(x => x.Bdelete, m => m.Column("BDELETE"));
        }
    }
}
