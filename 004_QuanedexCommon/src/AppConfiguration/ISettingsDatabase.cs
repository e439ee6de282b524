namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// A store of settings. Paths and keys are compared without case and without a leading '/'.
    /// </summary>
    public interface ISettingsDatabase
    {
        Setting? Get(string path, string key);

        void Set(Setting setting);

        void Delete(string path, string key);

        /// <summary>
        /// Gives the file that holds the settings; false while there is no such file.
        /// </summary>
        bool TryGetFileName(out string fileName);
    }
}
