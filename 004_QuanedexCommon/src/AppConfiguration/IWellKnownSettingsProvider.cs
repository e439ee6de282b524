/*
 * Gives the settings known in advance, either all at once or one by name or by path and key.
 * settingItem is non-null whenever a lookup returns true.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Quanedex.AppConfiguration
{
    public interface IWellKnownSettingsProvider
    {
        IReadOnlyCollection<WellKnownSettingItem> GetWellKnownSettings();

        bool TryGetWellKnownSetting(string name, [NotNullWhen(true)] out WellKnownSettingItem settingItem);

        bool TryGetWellKnownSetting(string path, string key, [NotNullWhen(true)] out WellKnownSettingItem settingItem);
    }
}
