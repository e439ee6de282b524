namespace Quanedex.Lohn.Common.Legacy.Persondaten
{
    /// <summary>
    /// A key of the payroll's key tables (for example a person group) as shown in a selection list.
    /// </summary>
    public class SchluesselBezeichnung
    {
        public int Schluessel { get; set; }
    }
}
