namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// One entry of a settings store: its path, its key and its typed value. Encrypted entries are
    /// kept encrypted in the store's file and handed out decrypted.
    /// </summary>
    public record Setting(string Path, string Key, object? Value, bool IsEncrypted = false);
}
