namespace Deuev.Pocos
{
    /// <summary>Social-insurance message (DSME) of an employee.</summary>
    public abstract class DSME : Datensatz
    {
        public string VSNR { get; set; }
        public int GD { get; set; }
        public string DSID { get; set; }
        public bool MMNA { get; set; }
        public bool MMVR { get; set; }
        public bool MMBM { get; set; }
        public DBNA DBNA { get; set; }
        public DBVR DBVR { get; set; }
        public DBBM DBBM { get; set; }
    }

    public class DSME02 : DSME { }
    public class DSME03 : DSME { }
    public class DSME04 : DSME { }
    public class DSME05 : DSME { }
    public class DSME06 : DSME { }
    public class DSME07 : DSME { }
    public class DSME08 : DSME { }
    public class DSME09 : DSME { }
    public class DSME10 : DSME { }

    /// <summary>Reply of the pension insurance (DSRA) to an employer's message.</summary>
    public abstract class DSRA : Datensatz
    {
        public string VSNR { get; set; }
        public string AZAG { get; set; }
        public string BBNRAG { get; set; }
        public string DSID { get; set; }
        public bool MMNA { get; set; }
        public DBNA DBNA { get; set; }
    }

    public class DSRA01 : DSRA { }
    public class DSRA02 : DSRA { }

    /// <summary>Reply of a health insurer (DSKK) to an employer.</summary>
    public abstract class DSKK : Datensatz
    {
        public string BBNRAG { get; set; }
        public string AZAG { get; set; }
        public string VSNR { get; set; }
        public bool MMNA { get; set; }
        public DBNA DBNA { get; set; }
    }

    public class DSKK01 : DSKK { }
    public class DSKK02 : DSKK { }
    public class DSKK03 : DSKK { }
    public class DSKK04 : DSKK { }

    /// <summary>Insurance number record of a procedure other than DEÜV.</summary>
    public class DSVV01 : Datensatz
    {
        public string VSNRVFNR { get; set; }
    }

    /// <summary>Insurance number record of the DEÜV procedure.</summary>
    public abstract class DEUEV_DSVV : Datensatz
    {
        public string VSNR { get; set; }
    }

    public class DEUEV_DSVV01 : DEUEV_DSVV { }
    public class DEUEV_DSVV02 : DEUEV_DSVV { }
}
