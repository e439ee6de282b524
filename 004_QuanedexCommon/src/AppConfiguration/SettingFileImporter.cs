using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Quanedex.Common;
using Quanedex.Security;

namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// Imports a settings file into one store. The file holds lines "Name=Value" with the name of a
    /// known setting, and sections "[path]" with lines "Key=Value" for the entries below that path;
    /// empty lines and lines starting with ';' or '#' are skipped, and "0"/"1" are taken for
    /// switches. Known settings are written through their property, into the store it belongs to,
    /// so the global importer takes the global ones and the user importer the user's ones; other
    /// entries go to the global store as text. Nothing is written when a line is wrong.
    /// </summary>
    public class SettingFileImporter
    {
        private readonly ISettingsDatabase _database;
        private readonly bool _isGlobal;
        private readonly IWellKnownSettingsProvider _provider;

        public SettingFileImporter(ISettingsDatabase database, bool isGlobal, IWellKnownSettingsProvider provider)
        {
            _database = database;
            _isGlobal = isGlobal;
            _provider = provider;
        }

        public void Import(IEnumerable<string> lines)
        {
            foreach (var (path, key, item, value) in Read(lines))
            {
                if (item == null)
                {
                    if (_isGlobal)
                        DConfiguration.SetValue(_database, path, key, value, null);
                }
                else if (item.SettingsDbInfo?.IsUser == true != _isGlobal)
                {
                    item.Info.SetValue(null, value);
                }
            }
        }

        private List<(string path, string key, WellKnownSettingItem? item, object? value)> Read(IEnumerable<string> lines)
        {
            var result = new List<(string, string, WellKnownSettingItem?, object?)>();
            var errors = new List<string>();
            string? path = null;
            var number = 0;
            foreach (var rawLine in lines)
            {
                number++;
                var line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    path = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    errors.Add($"Zeile {number}: \"Name=Wert\" erwartet");
                    continue;
                }
                var key = line.Substring(0, separator).Trim();
                var text = line.Substring(separator + 1).Trim();
                WellKnownSettingItem? item;
                var known = path == null ? _provider.TryGetWellKnownSetting(key, out item) : _provider.TryGetWellKnownSetting(path, key, out item);
                if (path == null && !known)
                {
                    errors.Add($"Zeile {number}: Einstellung \"{key}\" ist unbekannt");
                    continue;
                }
                if (known && (item!.IsReadOnly || item.SettingsPropertyInfo?.Hidden == true))
                {
                    errors.Add($"Zeile {number}: Einstellung \"{key}\" kann nicht gesetzt werden");
                    continue;
                }
                try
                {
                    result.Add((path ?? string.Empty, key, known ? item : null, known ? Convert(text, item!.PropertyType) : text));
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or NotSupportedException)
                {
                    errors.Add($"Zeile {number}: \"{text}\" passt nicht zu {key} ({ex.Message})");
                }
            }
            if (errors.Count > 0)
                throw new InvalidDataException(string.Join(Environment.NewLine, errors));
            return result;
        }

        private static object? Convert(string text, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(bool) && text is "0" or "1")
                text = text == "1" ? bool.TrueString : bool.FalseString;
            if (target == typeof(SecureString))
                return text.Length == 0 ? null : text.ToSecureString();
            if (target == typeof(Version))
                return text.Length == 0 ? null : Version.Parse(text);
            return DConfiguration.ConvertToTargetType(text, type);
        }
    }
}
