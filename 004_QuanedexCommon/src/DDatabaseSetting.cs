namespace Quanedex.Common
{
    /// <summary>
    /// The keys of the database settings under /datenbank.
    /// </summary>
    public enum DDatabaseSetting
    {
        Data,
        DbName,
        DbServerName,
        DbType,
        DbUserName,
        DbUserPwd,
        DbLegacy,
        DbVersion,
        DbVersionNew,
    }
}
