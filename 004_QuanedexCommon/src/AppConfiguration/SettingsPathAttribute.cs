using System;

namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// Names the store entry (path and key) behind a settings property. IsUser marks an entry of
    /// the user's store; all others are in the global store.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingsPathAttribute : Attribute
    {
        public SettingsPathAttribute(string path, string key)
        {
            Path = path;
            Key = key;
        }

        public string Path { get; }

        public string Key { get; }

        public bool IsUser { get; set; }
    }
}
