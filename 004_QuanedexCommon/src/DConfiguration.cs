/*
 * Exposes the application's settings as static typed properties and helper methods over two
 * settings databases, a global one and a per-user one. A configuration source, when one is set up,
 * takes over reads. Reads go through GetValue<T>, which asks that configuration first. Otherwise
 * it converts the stored entry, resolving defaults from the default configuration and from
 * well-known setting metadata. Writes go through SetValue or SetEncryptedValue, which drop entries
 * equal to their default, skip unchanged values and raise ConfigurationChanged. A dictionary of
 * values remembered from the previous start records directory and database settings, so that a
 * change can trigger path relocation and a client database rebuild.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using Quanedex.AppConfiguration;
using Quanedex.AppConfiguration.ValueFormatters;
using Quanedex.AppConfiguration.ValueParsers;
using Quanedex.Communication;
using Quanedex.Entities;
using Quanedex.Global;
using Quanedex.LegacyConfiguration;
using Quanedex.Next.LegacyCommunication;
using Quanedex.Security;
using Microsoft.Extensions.Configuration;
using static Quanedex.Common.DbUtil;

namespace Quanedex.Common {
    /// <summary>
    /// The class holds only static state: the cached reflection delegates and the
    /// ConfigurationChanged event are shared by every caller in the process. Properties keep no
    /// cached values, so each access goes back to the settings stores or configuration.
    /// </summary>
    [SuppressMessage("", "IDE1006", Justification = "Zugriff auf Konstanten wäre sonst aufwändig")]
    public static class DConfiguration {
        /// <summary>
        /// Path roots that group settings. A path and a key together identify one setting in a
        /// settings database, and SettingsUtilities.GetConfigPath maps the same pair onto a
        /// configuration key.
        /// </summary>
        public const string DefaultPathSys = "/settings";
        public const string DefaultPathDb = "/datenbank";
        public const string DefaultPathSetup = "/setup";
        public const string DefaultPathBackup = "/backup";
        public const string DefaultPathModules = "/modules";
        public const string DefaultPathFileNumbers = "/filenumbers";
        public const string DefaultPathOffice = "/app/office";
        public const string DefaultPathOluemp = "/app/oluemp";

        /// <summary>
        /// Parser and formatter for PrinterSettings, looked up once. Only
        /// OfficePrinterConfiguration uses them; it stores printer settings as a UTF-8 string
        /// instead of relying on the generic conversion in ConvertFrom.
        /// </summary>
        private static readonly ISettingValueParser _printerSettingsParser = ValueParserProvider.GetDefault(typeof(PrinterSettings));
        private static readonly ISettingValueFormatter _printerSettingsFormatter = Quanedex.AppConfiguration.ValueFormatters.ValueFormatterProvider.GetDefault(typeof(PrinterSettings));
        /// <summary>
        /// Finds the generic GetDefaultValue&lt;T&gt;(path, key, defaultValue) overload by its
        /// parameter names. Single throws during type initialization unless exactly one public
        /// static generic overload matches. Renaming those parameters, or adding a second matching
        /// overload, therefore makes the whole class fail to initialize.
        /// </summary>
        private static readonly MethodInfo _getDefaultValueOfTMethodInfo = typeof(DConfiguration).GetMethods(BindingFlags.Static | BindingFlags.Public)
                                                                    .Where(x => x.Name == nameof(GetDefaultValue) && x.IsGenericMethod)
                                                                    .Single(x => x.GetParameters() is { Length: 3 } y
                                                                              && y[0] is { Name:"path" }
                                                                              && y[1] is { Name:"key" }
                                                                              && y[2] is { Name:"defaultValue" });
        /// <summary>
        /// Per-type cache of compiled Func&lt;string, string, T, T&gt; delegates over
        /// GetDefaultValue&lt;T&gt;. GetGetDefaultValueOfTMethod fills it lazily, so expression
        /// compilation happens once per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Delegate> _getDefaultValueOfTMethods = new();
        /// <summary>
        /// Same lookup for the generic GetValue&lt;T&gt;(settingDatabase, path, key) overload, with
        /// the same dependency on parameter names at type initialization.
        /// </summary>
        private static readonly MethodInfo _getValueOfTMethodInfo = typeof(DConfiguration).GetMethods(BindingFlags.Static | BindingFlags.Public)
                                                                    .Where(x => x.Name == nameof(GetValue) && x.IsGenericMethod)
                                                                    .Single(x => x.GetParameters() is { Length: 3 } y
                                                                              && y[0] is { Name:"settingDatabase" }
                                                                              && y[1] is { Name:"path" }
                                                                              && y[2] is { Name:"key" });
        /// <summary>
        /// Per-type cache of wrappers that call GetValue&lt;T&gt; through reflection. GetObject
        /// uses it when a well-known setting declares its property type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<ISettingsDatabase, string, string, object?>> _getValueOfTMethods = new();

        /// <summary>
        /// Raised after each effective write through SetValue and SetEncryptedValue, with the
        /// Setting record as sender. Writes that change nothing, and null writes to an absent
        /// entry, return before it fires.
        /// </summary>
        public static event EventHandler<DConfigurationChangedEventArgs>? ConfigurationChanged;

        #region Boolean

        /// <summary>
        /// Reads from the global settings database. An absent entry yields false unless the default
        /// configuration supplies another default for this path and key.
        /// </summary>
        public static bool GetBool(string path, string key) {
            return GetBool(LegacySettings.Global, path, key);
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static bool? GetBool(string path, string key, bool? defaultValue) {
            return GetBool(LegacySettings.Global, path, key, defaultValue);
        }

        public static bool GetBool(ISettingsDatabase settingDatabase, string path, string key) {
            // Passes false as the default, so the nullable result always has a value and the
            // null-forgiving Value access does not throw.
            return GetBool(settingDatabase, path, key, false)!.Value;
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static bool? GetBool(ISettingsDatabase settingDatabase, string path, string key, bool? defaultValue) {
            // T is inferred as bool?, so GetValue resolves a configuration value or the stored
            // entry as a nullable boolean. A null defaultValue lets an absent setting come back as
            // null.
            return GetValue(settingDatabase, path, key, defaultValue);
        }

        #endregion

        #region Color

        public static int? GetColor(string path, string key) {
            return GetColor(LegacySettings.Global, path, key);
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static int? GetColor(string path, string key, int? defaultValue) {
            return GetColor(LegacySettings.Global, path, key, defaultValue);
        }

        public static int? GetColor(ISettingsDatabase settingsDatabase, string path, string key) {
            return GetColor(settingsDatabase, path, key, null);
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static int? GetColor(ISettingsDatabase settingsDatabase, string path, string key, int? defaultValue) {
            // Reads the raw string, such as "#FF0000", which ConvertColorToInt turns into
            // 16711680. An empty or unparsable string produces null, and the caller's default is
            // returned instead.
            var value = ConvertColorToInt(GetString(settingsDatabase, path, key));
            if (value is null) { return defaultValue; }
            return value;
        }


        /// <summary>
        /// Formats an integer as "#" followed by uppercase hex digits. X6 pads to at least six
        /// digits, and the Substring keeps only the last six. So 0x1234567 ("1234567") becomes
        /// "#234567", and -1 ("FFFFFFFF") becomes "#FFFFFF".
        /// </summary>
        [return: NotNullIfNotNull("value")]
        private static string? ConvertIntToColor(int? value) {
            if (value is not { } i) { return null; }
            const string prefix = "#";
            var str = i.ToString("X6");
            var length = str.Length;
            var hexValue = str.Substring(length - 6, length - (length - 6));

            return prefix + hexValue;
        }

        /// <summary>
        /// Inverse of ConvertIntToColor: strips one leading "#" and parses the rest as base 16.
        /// Whitespace or empty input gives null, and so does any parse failure, including text too
        /// long for Int32, instead of an exception.
        /// </summary>
        private static int? ConvertColorToInt(string? color) {
            if (string.IsNullOrWhiteSpace(color)) { return null; }
            try {
                if (color.StartsWith("#")) { color = color[1..]; }
                return Convert.ToInt32(color, 16);
            } catch {
                return null;
            }
        }

        #endregion

        #region Global

        /// <summary>
        /// Write-only switch: reading always gives false. Assigning true replaces the remembered
        /// values with an empty dictionary. The next IsClientMdbUpdateRequired then reports a
        /// change, because the remembered directories and database names are gone.
        /// </summary>
        public static bool SysResetOldValues { 
            get => false; 
            set { if (value) { SetOldValues(new Dictionary<string, string>()); } } 
        }

        /// <summary>
        /// Compares the current database-related settings with the values RememberCurrentValues
        /// stored. A missing remembered config directory, database directory, database name or
        /// server name counts as changed. Directories compare case-insensitively under the current
        /// culture; database names and credentials compare ordinally and case-sensitively. A
        /// missing remembered user name or password is compared as an empty string.
        /// </summary>
        public static bool IsClientMdbUpdateRequired(string configDir, string dbDir) {
            var oldValues = GetOldValues();
            var configDirOrig = GetOldValue(oldValues, nameof(SysConfigDir));
            var dbDirOrig = GetOldValue(oldValues, nameof(SysDbDir));

            // The database type was stored as JSON string text and is read back through
            // GetOldValue<T>. When nothing was remembered, the embedded type is assumed.
            var dbTypeOrig = GetOldValue<DDatabaseType>(oldValues, nameof(SysDbType), DDatabaseType.Embedded);
            var dbNameOrig = GetOldValue(oldValues, nameof(SysDbName));
            var dbNameServerOrig = GetOldValue(oldValues, nameof(SysDbNameForServer));
            var dbUserOrig = GetOldValue(oldValues, nameof(SysDbUserName));
            var dbPwdOrig = GetOldValue(oldValues, nameof(SysDbUserPassword));

            var configDirChanged = string.IsNullOrEmpty(configDirOrig) || !string.Equals(configDir, configDirOrig, StringComparison.CurrentCultureIgnoreCase);
            var dbDirChanged = string.IsNullOrEmpty(dbDirOrig) || !string.Equals(dbDir, dbDirOrig, StringComparison.CurrentCultureIgnoreCase);
            // Type, name and credential comparisons read the current properties rather than
            // arguments, so they reflect the settings database at the time of the call.
            var dbTypeChanged = !(SysDbType == dbTypeOrig);
            var dbNameChanged = string.IsNullOrEmpty(dbNameOrig) || !string.Equals(SysDbName, dbNameOrig);
            var dbNameServerChanged = string.IsNullOrEmpty(dbNameServerOrig) || !string.Equals(SysDbNameForServer, dbNameServerOrig);
            var dbUserChanged = !string.Equals(SysDbUserName, dbUserOrig ?? string.Empty);
            var dbPwdChanged = !string.Equals(SysDbUserPassword, dbPwdOrig ?? string.Empty);

            // Any single difference is enough to require the update.
            return dbDirChanged || configDirChanged || dbTypeChanged || dbNameServerChanged || dbNameChanged || dbUserChanged || dbPwdChanged;
        }

        public static bool UpdateConfigDirPaths() {
            return UpdateConfigDirPaths(SysConfigDir);
        }

        /// <summary>
        /// Returns false with no side effects when nothing relevant changed. Otherwise it may first
        /// clear paths: this happens when the config directory moved away from a previously
        /// remembered non-empty one. It then clears the stored log, contribution-rate and Oluemp
        /// paths so their getters fall back to defaults under the new locations. It also rebases
        /// the database directory if that lay under the old config directory. Finally it deletes
        /// the client database and remembers the new values.
        /// </summary>
        public static bool UpdateConfigDirPaths(string configDir) {
            // Uses the unexpanded directory so environment-variable placeholders survive both the
            // comparison and the rebase.
            var dbDir = SysDbDirUnexpanded;
            if (!IsClientMdbUpdateRequired(configDir, dbDir)) { return false; }
            var oldValues = GetOldValues();
            var configDirOrig = GetOldValue(oldValues, nameof(SysConfigDir));
            // The second half of the condition requires a non-empty previous directory. A first
            // run with nothing remembered therefore skips the path clearing and rebase, but still
            // deletes the client database below.
            if ((string.IsNullOrEmpty(configDirOrig) || !string.Equals(configDir, configDirOrig, StringComparison.CurrentCultureIgnoreCase))
                    && configDirOrig is not null && !string.IsNullOrEmpty(configDirOrig)) {
                // Konstante Pfade löschen, damit sie dann neu gesetzt werden
                SysLogPath = null;
                // Setting these to null deletes their stored entries, so each getter recomputes
                // its default from the new config or database directory.
                OfficeContributionRateDirectory = null;
                OluempDir = null;
                // Rebase example: old config "C:\A\", database directory "C:\A\db\" and new config
                // "D:\B\" give "D:\B\" + "db\" = "D:\B\db\". The prefix test ignores case, and a
                // database directory outside the old config directory is left as it is.
                if (dbDir.StartsWith(configDirOrig, StringComparison.CurrentCultureIgnoreCase)) {
                    SysDbDirUnexpanded = dbDir = configDir + dbDir[configDirOrig.Length..];
                }
            }
            // Remembering runs after the delete. If the delete throws, the old values stay, and
            // the next call detects the change again.
            DOffice.DeleteClientMdb();
            RememberCurrentValues(configDir, dbDir);
            return true;
        }

        /// <summary>
        /// Snapshots the directory arguments and the current database settings into the remembered
        /// values for the next comparison. The type is round-tripped through JSON with the shared
        /// options so the stored text matches what GetOldValue&lt;T&gt; reads back. This requires
        /// those options to write the enum as a JSON string, because the result is deserialized as
        /// a string.
        /// </summary>
        public static void RememberCurrentValues(string configDir, string dbDir) {
            var dbType = JsonSerializer.Serialize(SysDbType, SettingsUtilities.JsonSerializerOptions);
            // Starts from the existing dictionary, so entries other than these seven are kept.
            var oldValues = GetOldValues();
            oldValues["SysConfigDir"] = configDir;
            oldValues["SysDbDir"] = dbDir;
            oldValues["SysDbName"] = SysDbName;
            oldValues["SysDbNameForServer"] = SysDbNameForServer;
            oldValues["SysDbType"] = JsonSerializer.Deserialize<string>(JsonDocument.Parse(dbType))!;
            oldValues["SysDbUserName"] = SysDbUserName;
            oldValues["SysDbUserPassword"] = SysDbUserPassword;
            // Persisted encrypted through SetOldValues; an unchanged dictionary is not rewritten.
            SetOldValues(oldValues);
        }

        public static void SetValues(string fileName) {
            using var reader = new StreamReader(fileName);
            SetValues(reader);
        }

        /// <summary>
        /// Reads the whole stream first because the same lines are imported twice. They go once
        /// into the global database and once into the user database, each importer getting its own
        /// boolean flag and the shared well-known settings provider.
        /// </summary>
        public static void SetValues(StreamReader reader) {
            var provider = new DefaultWellKnownSettingsProvider();
            var lines = new List<string>();
            while (true) {
                var line = reader.ReadLine();

                if (line is null) { break; }

                lines.Add(line);
            }

            // init global settings
            // and write global and user settings to their corresponding places
            var globalDatabase = LegacySettings.Global;
            // The global import runs first, so the user import sees global settings already
            // written.
            new SettingFileImporter(globalDatabase, true, provider).Import(lines);

            var userDatabase = LegacySettings.User;
            new SettingFileImporter(userDatabase, false, provider).Import(lines);
        }

        /// <summary>
        /// Writes a value flagged as encrypted, without any default comparison. A null value for an
        /// absent entry does nothing; a value for an absent entry creates it. A null value deletes
        /// an existing entry, and an equal value leaves the store untouched and raises no event.
        /// </summary>
        public static void SetEncryptedValue(ISettingsDatabase? settingDatabase, string path, string key, object? value) {
            if (settingDatabase is null) {
                throw new InvalidOperationException("Die gewählte Ziel-Datenbank wurde nicht gefunden");
            }
            var setting = settingDatabase.Get(path, key);
            if (setting is null) {
                if (value is null) { return; }
                setting = new Setting(path, key, value, true);
                settingDatabase.Set(setting);
                OnConfigurationChanged(setting, value);
                return;
            }
            if (value is null) {
                settingDatabase.Delete(path, key);
                OnConfigurationChanged(setting, null, setting.Value);
                return;
            }
            var oldValue = setting.Value;
            // IsEqual decides equality; a stored null is always overwritten.
            if (oldValue is not null && oldValue.IsEqual(value)) { return; }
            var newValue = value;
            // The with-expression copies the existing record, keeping its path, key and other
            // fields while forcing the encrypted flag on.
            settingDatabase.Set(setting with { Value = newValue, IsEncrypted = true });
            OnConfigurationChanged(setting, newValue, oldValue);
        }

        /// <summary>
        /// Converts a raw setting string to a target type. A null target returns the string
        /// unchanged. For Nullable&lt;T&gt;, a null string gives null and any other string is
        /// converted to T. For reference types other than string, an empty string gives null.
        /// Unsupported types throw NotSupportedException.
        /// </summary>
        public static object? ConvertToTargetType(string? stringValue, Type targetType) {
            if (targetType == null) { return stringValue; }
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>)) {
                if (stringValue is null) { return null; }
                targetType = targetType.GetGenericArguments()[0];
            } else if (!targetType.IsValueType && string.IsNullOrEmpty(stringValue) && targetType != typeof(string)) {
                return null;
            }
            // Empty input maps to the type's neutral value: "", 0, false, the enum's zero value,
            // DateTime.MinValue or Guid.Empty.
            if (targetType == typeof(string)) { return stringValue ?? string.Empty; }
            // Convert.ToInt32 throws FormatException for non-numeric text; no fallback is applied
            // here.
            if (targetType == typeof(int)) { return string.IsNullOrEmpty(stringValue) ? 0 : Convert.ToInt32(stringValue); }
            // Convert.ToBoolean accepts "True" and "False" in any letter case.
            if (targetType == typeof(bool)) { return !string.IsNullOrEmpty(stringValue) && Convert.ToBoolean(stringValue); }
            if (targetType.IsEnum) {
                // wenn Bit-Feld, dann bitweise oder-en
                if (string.IsNullOrEmpty(stringValue)) { return Activator.CreateInstance(targetType); }
                // Enums without FlagsAttribute are parsed case-insensitively, by member name or
                // number.
                if (!targetType.GetCustomAttributes(typeof(FlagsAttribute), false).OfType<FlagsAttribute>().Any()) { return Enum.Parse(targetType, stringValue, true); }
                // Flags enums accept names separated by '|' or ','. Each part is trimmed, parsed,
                // cast to int and ORed, and the combined number is parsed back. With A = 1 and B =
                // 4, the text "A | B" becomes 5, the A and B combination. The cast to int requires
                // an int-backed enum.
                return Enum.Parse(targetType, stringValue.Split('|', ',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).Select(x => (int)Enum.Parse(targetType, x, true)).Aggregate(0, (a, b) => a | b).ToString());
            }
            if (targetType == typeof(DateTime)) {
                if (string.IsNullOrEmpty(stringValue)) { return DateTime.MinValue; }
                // DateTime.Parse uses the current culture.
                return DateTime.Parse(stringValue);
            }
            if (targetType == typeof(Guid)) {
                if (string.IsNullOrEmpty(stringValue)) { return Guid.Empty; }
                return Guid.Parse(stringValue);
            }
            if (targetType == typeof(byte[])) {
                if (string.IsNullOrEmpty(stringValue)) { return null; }
                // A string naming an existing file is read as that file's bytes. Anything else is
                // decoded as Base64 and throws FormatException if it is not valid Base64.
                if (File.Exists(stringValue)) {
                    return File.ReadAllBytes(stringValue);
                }
                return Convert.FromBase64String(stringValue);
            }
            throw new NotSupportedException(targetType.FullName);
        }

        /// <summary>
        /// Maps each character found in the replacement table to a space and copies all others. So
        /// "A/B: C" becomes "A B  C", and the result works as one directory name under the export
        /// root.
        /// </summary>
        public static string NormalizeName(string companyName) {
            // Pfade dürfen bestimmte Zeichen nicht enthalten
            // http://www.informit.com/library/library.aspx?b=STL&seqNum=157
            //
            // <   (less than)
            // >   (greater than)
            // :   (colon - sometimes works, but is actually NTFS Alternate Data Streams)
            // "   (double quote)
            // /   (forward slash)
            // \   (backslash)
            // |   (vertical bar or pipe)
            // ?   (question mark)
            // *   (asterisk)
            var chars = new Dictionary<char, char>();
            // The platform supplies part of the table, so its content differs between operating
            // systems. Dictionary.Add throws on a duplicate key, so each of the five explicit
            // additions must be absent from the platform list.
            foreach (var invalidPathChar in Path.GetInvalidPathChars()) {
                chars.Add(invalidPathChar, ' ');
            }
            chars.Add(':', ' ');
            chars.Add('/', ' ');
            chars.Add('\\', ' ');
            chars.Add('*', ' ');
            chars.Add('?', ' ');
            var path = new StringBuilder();
            foreach (var chr in companyName) {
                // Lookup per character keeps the output the same length as the input.
                if (chars.TryGetValue(chr, out var replacement)) {
                    path.Append(replacement);
                } else {
                    path.Append(chr);
                }
            }
            return path.ToString();
        }

        /// <summary>
        /// Builds the export root, then the normalized company, then Stammdaten, creating the
        /// folder if needed and returning it with a trailing separator. An empty or null company
        /// name leaves out the company level.
        /// </summary>
        public static string GetExportStammdatenFirma(string companyName) {
            var sysExport = SysExportDefault;
            if (!string.IsNullOrEmpty(companyName)) { sysExport = Path.Combine(sysExport, NormalizeName(companyName)); }
            sysExport = Path.Combine(sysExport, "Stammdaten");
            DOffice.EnsurePathExists(sysExport);
            return DFile.AddDirSeparator(sysExport);
        }

        /// <summary>
        /// The month folder uses the four-digit year and two-digit month, so a DateTime in March
        /// produces Export_ followed by the year and _03. Only the year and month of the argument
        /// matter.
        /// </summary>
        public static string GetExportDatumFirma(string companyName, DateTime month) {
            var sysExport = SysExportDefault;
            if (!string.IsNullOrEmpty(companyName)) { sysExport = Path.Combine(sysExport, NormalizeName(companyName)); }
            sysExport = Path.Combine(sysExport, $"Export_{month:yyyy}_{month:MM}");
            DOffice.EnsurePathExists(sysExport);
            return DFile.AddDirSeparator(sysExport);
        }

        /// <summary>
        /// Company folder directly under the export root, created on access.
        /// </summary>
        public static string GetExportFirma(string companyName) {
            var sysExport = SysExportDefault;
            if (!string.IsNullOrEmpty(companyName)) { sysExport = Path.Combine(sysExport, NormalizeName(companyName)); }
            DOffice.EnsurePathExists(sysExport);
            return DFile.AddDirSeparator(sysExport);
        }

        /// <summary>
        /// A user-level value is used when present. Otherwise the default comes from
        /// GetExportAbrechnungsdatenFirma(null), which also creates that folder.
        /// </summary>
        public static string SysExportAbrechnungsdaten {
            get {
                var result = GetString(LegacySettings.User, DefaultPathSys, "Export_Abrechnungsdaten");
                if (string.IsNullOrEmpty(result)) { result = GetExportAbrechnungsdatenFirma(null); }
                return DFile.AddDirSeparator(result);
            }
            set => SetValue(LegacySettings.User, DefaultPathSys, "Export_Abrechnungsdaten", value);
        }

        /// <summary>
        /// Same layout as the other export helpers, with the Abrechnungsdaten subfolder; a null
        /// company name is allowed.
        /// </summary>
        public static string GetExportAbrechnungsdatenFirma(string? companyName) {
            var sysExport = SysExportDefault;
            if (!string.IsNullOrEmpty(companyName)) { sysExport = Path.Combine(sysExport, NormalizeName(companyName)); }
            sysExport = Path.Combine(sysExport, "Abrechnungsdaten");
            DOffice.EnsurePathExists(sysExport);
            return DFile.AddDirSeparator(sysExport);
        }

        public static string SysConfigDirUser => SettingsConfiguration.UserSettingsDirectory; // not cached because it depends on user logon;

        /// <summary>
        /// Gets the config directory path depending on the global settings.db (<see cref="LocalApplicationData"/>) or the config.json (process running directory) or the default value.<br />
        /// Not cached because a settings value can be changed by the user.
        /// </summary>
        public static string SysConfigDir => GetConfigDirBySettingsDb() ?? GetConfigDirByConfigIni() ?? GetConfigDirDefault();

        /// <summary>
        /// Maps the office variant to a fixed identifier string. Only TalrotorLohn differs; every
        /// other value, including the default variant, yields the default identifier.
        /// </summary>
        public static string SysOfficeVariantId {
            get {
                switch (SysOfficeVariant) {
                    case DOfficeVariant.TalrotorLohn:
                        return "TALROTOR-LOHN";
                    default:
                        return "QUANEDEX-OFFICE";
                }
            }
        }

        /// <summary>
        /// Installation directory of the running program, with a trailing separator; it serves as
        /// the fallback for SysInstallDir and for probing the Oluemp directory.
        /// </summary>
        public static string SysInstallDirDefault {
            get {
                return Quanedex.Common.DFile.AddDirSeparator(DefaultPaths.Instance.InstallationDirectory.FullName);
            }
        }

        /// <summary>
        /// Builds credentials only when both the login and the password are present and non-empty.
        /// The password is handed over in its SecureString form.
        /// </summary>
        public static NetworkCredential? SysCustomerCredentials {
            get {
                var credUser = SysCustomerLogin;
                var credPwd = SysCustomerPassword;
                // Invalid types
                if (string.IsNullOrEmpty(credUser) || credPwd is not { Length: > 0 }) { return null; }
                // OK
                return new NetworkCredential(credUser, credPwd);
            }
        }

        /// <summary>
        /// Start folder under the configured installation directory, not the default one.
        /// </summary>
        public static string SysStartDir {
            get {
                return DFile.AddDirSeparator(Path.Combine(SysInstallDir, "Start"));
            }
        }

        public static int SysBgColorDefault => Constants.CorporateIdentity.BackgroundColor;

        /// <summary>
        /// A missing, empty or "1" value means enabled; any other stored text means disabled. The
        /// setter uses the string overload with an empty-string default, so both "1" and "0" are
        /// stored.
        /// </summary>
        public static bool SysNewsDlg {
            get {
                var result = GetString(DefaultPathModules, "key105");
                return result is null || (result == string.Empty || result == "1");
            }
            set => SetValue(DefaultPathModules, "key105", value ? "1" : "0");
        }

        /// <summary>
        /// Probes four candidate directories in order: the default installation directory and the
        /// configured one, each with a Start and an Oluemp subfolder. It returns the first one that
        /// contains Eve.dll, as built. When none matches, it returns the first candidate with a
        /// trailing separator.
        /// </summary>
        public static string DefaultOluempDir {
            get {
                string[] possibleOluempDirectories = [
                    Path.Combine(SysInstallDirDefault, "Start"),
                    Path.GetFullPath(Path.Combine(SysInstallDir, "Start")),
                    Path.Combine(SysInstallDirDefault, "Oluemp"),
                    Path.GetFullPath(Path.Combine(SysInstallDir, "Oluemp"))
                ];

                foreach (var possibleOluempDir in possibleOluempDirectories) {
                    if (File.Exists(Path.Combine(possibleOluempDir, "Eve.dll"))) {
                        return possibleOluempDir;
                    }
                }

                // The fallback is returned even though it holds no Eve.dll.
                var defaultOluempDir = possibleOluempDirectories[0];
                return DFile.AddDirSeparator(defaultOluempDir);
            }
        }

        /// <summary>
        /// Per-query key: queryId 7 reads SurveyIdForQuery7 from the user database; an absent entry
        /// gives 0.
        /// </summary>
        public static int SysGetSurveyId(int queryId) {
            return GetInt(LegacySettings.User, DefaultPathSys, string.Format("SurveyIdForQuery{0}", queryId), 0)!.Value;
        }

        public static void SysSetSurveyId(int queryId, int surveyId) {
            SetValue(LegacySettings.User, DefaultPathSys, string.Format("SurveyIdForQuery{0}", queryId), surveyId);
        }

        public static int GetFileNumber(string fileTypeId) {
            return GetFileNumber(fileTypeId, 0);
        }

        /// <summary>
        /// Server databases always report 0 without reading the store. Otherwise the counter is
        /// read from the file-number path with the given fallback.
        /// </summary>
        public static int GetFileNumber(string fileTypeId, int defaultFileNumber) {
            if (SysDbType == DDatabaseType.Server) { return 0; }
            return GetInt(DefaultPathFileNumbers, fileTypeId, defaultFileNumber)!.Value;
        }

        /// <summary>
        /// Writes regardless of database type; on a server database GetFileNumber does not read the
        /// stored number back.
        /// </summary>
        public static void SetFileNumber(string fileTypeId, int fileNumber) {
            SetValue(DefaultPathFileNumbers, fileTypeId, fileNumber);
        }

        #region Modulspezifische Benutzereinstellungen

        /// <summary>
        /// App settings live under the path "App/" plus the app id, so appId "Oluemp" maps to
        /// "App/Oluemp" in the global database.
        /// </summary>
        public static bool GetAppBool(string appId, string key) {
            return GetAppBool(appId, key, false);
        }

        public static bool GetAppBool(string appId, string key, bool defaultValue) {
            return GetAppValue(appId, key, defaultValue);
        }

        public static string GetAppString(string appId, string key) {
            return GetAppString(appId, key, string.Empty);
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static string? GetAppString(string appId, string key, string? defaultValue) {
            return GetAppValue(appId, key, defaultValue);
        }

        public static int GetAppInt(string appId, string key) {
            return GetAppInt(appId, key, 0);
        }

        public static int GetAppInt(string appId, string key, int defaultValue) {
            return GetAppValue(appId, key, defaultValue);
        }

        public static void SetAppValue(string appId, string key, object? value) {
            SetValue($"App/{appId}", key, value);
        }

        /// <summary>
        /// The generic overload passes default(T) as the default; a value equal to the resolved
        /// default removes the entry instead of storing it.
        /// </summary>
        public static void SetAppValue<T>(string appId, string key, T value) {
            SetValue($"App/{appId}", key, value, default);
        }

        /// <summary>
        /// Untyped overload with an explicit default, used where the default is computed, as in
        /// OluempDir.
        /// </summary>
        public static void SetAppValue(string appId, string key, object? value, object? defaultValue) {
            SetValue($"App/{appId}", key, value, defaultValue);
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static T? GetAppValue<T>(string appId, string key, T? defaultValue) {
            return GetValue($"App/{appId}", key, defaultValue);
        }

        /// <summary>
        /// Enum read with a non-null default; unparsable or empty text yields that default.
        /// </summary>
        public static T GetAppEnum<T>(string appId, string key, T defaultValue)
                where T : struct, Enum {
            return GetEnum($"App/{appId}", key, defaultValue);
        }

        public static int GetAppVariant(string appId) {
            return GetAppVariant(appId, 0);
        }

        /// <summary>
        /// The variant is the integer stored under the key Derivat.
        /// </summary>
        public static int GetAppVariant(string appId, int defaultValue) {
            return GetAppInt(appId, "Derivat", defaultValue);
        }

        public static string GetAdobeLink() {
            return "http://www.adobe.de";
        }

        #endregion

        /// <summary>
        /// Derives the config directory from the location of the global settings database file.
        /// Returns null when that database has no file name or the directory part is empty, letting
        /// SysConfigDir try the next source.
        /// </summary>
        public static string? GetConfigDirBySettingsDb() {
            if (!LegacySettings.Global.TryGetFileName(out var filename)) {
                return null;
            }

            var directoryName = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(directoryName)) {
                return DFile.AddDirSeparator(directoryName);
            }
            return null;
        }

        public static string? GetConfigDirByConfigIni() {
            if (LegacyInitialization.ConfigurationIsSet) {
                // Reads System:SettingsDbDir only when a configuration has been set up; an empty
                // value counts as absent.
                var settingsDbDir = LegacyInitialization.Configuration.GetValue<string>("System:SettingsDbDir");
                if (!string.IsNullOrEmpty(settingsDbDir)) {
                    return DFile.AddDirSeparator(settingsDbDir);
                }
            }
            return null;
        }

        /// <summary>
        /// Last fallback in SysConfigDir, so SysConfigDir is never null.
        /// </summary>
        public static string GetConfigDirDefault() {
            return DFile.AddDirSeparator(DefaultPaths.Instance.GlobalSettingsDbDirectory.FullName);
        }

        /// <summary>
        /// Computed on every read by opening a database session; see GetLohnPortalConfigured.
        /// </summary>
        [SettingsProperty(true)]
        public static bool LohnPortalConfigured => GetLohnPortalConfigured();

        /// <summary>
        /// The set compares case-insensitively, so a lookup such as "eau" matches. It contains
        /// LohnPortal, EAU and one entry per OfficeEnvironment name, for example
        /// EnvironmentProduction.
        /// </summary>
        public static HashSet<string?> GetAvailableFeatures() {
            var result = new HashSet<string?>(StringComparer.OrdinalIgnoreCase) { "LohnPortal", "EAU" };
            foreach (var name in Enum.GetNames(typeof(OfficeEnvironment))) {
                result.Add("Environment" + name);
            }
            return result;
        }

        /// <summary>
        /// Final fallback for SysEnvironment and the non-overridden environment.
        /// </summary>
        public static OfficeEnvironment SysEnvironmentDefault {
            get { return OfficeEnvironment.Production; }
        }

        /// <summary>
        /// Falls die Anwendung mit einer alternativen Konfiguration läuft (App.config bzw. Appname.exe.config) wird der Konfigurationsname zurückgegeben. Wenn nicht, wird der Wert, die Aktive Umgebung, benutzt.
        /// </summary>
        [SettingsProperty(DefaultValuePropertyName = nameof(SysEnvironmentNonOverriden))]
        public static OfficeEnvironment SysEnvironment {
            // Precedence: the stored override in the settings database, then the Environment value
            // of the active configuration, then Production.
            get {
                return SysEnvironmentOverride ?? SysActiveEnvironment ?? SysEnvironmentDefault;
            }
        }

        [SettingsProperty(DefaultValuePropertyName = nameof(SysEnvironmentDefault))]
        public static OfficeEnvironment SysEnvironmentNonOverriden {
            get {
                // Reads only the default configuration, so a stored override and the active
                // configuration are both ignored here.
                return LegacyInitialization.DefaultConfiguration.GetValue<OfficeEnvironment?>("Environment") ?? SysEnvironmentDefault;
            }
        }

        /// <summary>
        /// Null when the active configuration has no Environment value; it requires
        /// LegacyInitialization.Configuration to be available.
        /// </summary>
        private static OfficeEnvironment? SysActiveEnvironment => LegacyInitialization.Configuration.GetValue<OfficeEnvironment?>("Environment");

        /// <summary>
        /// The Setting passed in serves as the event sender as well as part of the arguments.
        /// </summary>
        private static void OnConfigurationChanged(Setting settings, object? newValue, object? oldValue = null, object? defaultValue = null) {
            ConfigurationChanged?.Invoke(settings, new DConfigurationChangedEventArgs(settings, newValue, oldValue, defaultValue));
        }

        /// <summary>
        /// Opens and disposes a session on each call. The result is true only when the current
        /// Mandant exists, has LohnPortal data and has a non-empty encrypted bearer token.
        /// </summary>
        private static bool GetLohnPortalConfigured() {
            using var session = DatabaseHelper.SessionFactory.OpenSession();
            var mandant = session.Get<Mandant>(DOffice.MandantId);
            return mandant?.LohnPortal != null && mandant.LohnPortal.EncryptedBearerToken.Length != 0;
        }

        /// <summary>
        /// Keeps a history of at most five passwords. An empty or already known password is
        /// ignored. Otherwise the last four stored entries are kept and the new one appended, so
        /// [a, b, c, d, e] plus f becomes [b, c, d, e, f].
        /// </summary>
        private static void RememberOldPassword(string? dbPwd) {
            if (string.IsNullOrEmpty(dbPwd)) { return; }
            var oldPasswords = SysDbPwdOld;
            if (oldPasswords.Contains(dbPwd)) { return; }
            SysDbPwdOld = oldPasswords.Reverse().Take(4).Reverse().Append(dbPwd).ToArray();
        }

        #region Date and time

        /// <summary>
        /// Overload with a null default, so an absent or unreadable value yields null unless a
        /// configured default exists.
        /// </summary>
        public static DateTime? GetDateTime(string path, string key) {
            return GetDateTime(path, key, null);
        }

        /// <summary>
        /// Accepts several stored shapes. A DateTime is taken as is, a DateTimeOffset by its
        /// DateTime part, and an integer as whole days since DateTime.MinValue. A string is parsed
        /// as a date first and as an invariant integer day count second; anything else is parsed
        /// from its text. Every exception, including a failed final parse, falls back to the
        /// resolved default.
        /// </summary>
        public static DateTime? GetDateTime(string path, string key, DateTime? defaultValue) {
            try {
                var value = GetObject(path, key);
                return value switch {
                    null             => GetDefaultValue(path, key, defaultValue),
                    DateTime d       => d,
                    DateTimeOffset d => d.DateTime,
                    int d            => IntToDateTime(d, GetDefaultValue<DateTime?>(path, key, defaultValue)),
                    string str       => DateTime.TryParse(str, out var d)
                                            ? (DateTime?)d
                                            : int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                                                ? IntToDateTime(i, GetDefaultValue<DateTime?>(path, key, defaultValue))
                                                : DateTime.Parse(str),
                    _                => DateTime.Parse($"{value}"),
                };
            } catch {
                return GetDefaultValue(path, key, defaultValue);
            }
        }

        /// <summary>
        /// Zero maps to the default instead of DateTime.MinValue. A count of 1 gives one day after
        /// DateTime.MinValue. Because TicksPerDay is a long, the product is computed in long, but
        /// counts beyond DateTime.MaxValue or below zero make the constructor throw, which
        /// GetDateTime catches.
        /// </summary>
        private static DateTime? IntToDateTime(int value, DateTime? defaultValue) {
            if (value == 0) { return defaultValue; }
            return new DateTime(value * TimeSpan.TicksPerDay);
        }

        #endregion

        #region Enum

        /// <summary>
        /// Without a default, the result is null when the stored text is empty, absent or neither a
        /// member name nor a number of T, unless the default configuration supplies a value.
        /// </summary>
        public static T? GetEnum<T>(string path, string key)
                where T : struct, Enum {
            return GetEnum<T>(LegacySettings.Global, path, key);
        }

        public static T GetEnum<T>(string path, string key, T defaultValue)
                where T : struct, Enum {
            return GetEnum<T>(LegacySettings.Global, path, key, defaultValue)!.Value;
        }

        public static T? GetEnum<T>(ISettingsDatabase settingDatabase, string path, string key)
                where T : struct, Enum {
            return GetEnum<T>(settingDatabase, path, key, null);
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static T? GetEnum<T>(ISettingsDatabase settingDatabase, string path, string key, T? defaultValue)
                where T : struct, Enum {
            // GetObject may already return a typed value for well-known settings. Formatting it
            // with $"{value}" turns enum values, numbers and names alike into text for a
            // case-insensitive TryParse. A null object formats as an empty string, which fails the
            // parse and falls to the default.
            var value = GetObject(settingDatabase, path, key);
            return value is string str && string.IsNullOrEmpty(str) ? GetDefaultValue(path, key, defaultValue) :
                    Enum.TryParse<T>($"{value}", true, out var result) ? result : GetDefaultValue(path, key, defaultValue);
        }

        #endregion

        #region Generic value handling

        /// <summary>
        /// Gets the default value for a property.<br />
        /// Will first look in the default configuration.
        /// </summary>
        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static T GetDefaultValue<T>(string path, string key, T defaultValue) {
            // Only the default configuration is consulted; the caller's default is used when the
            // key is absent there.
            var configuration = LegacyInitialization.DefaultConfiguration;
            var confPath = SettingsUtilities.GetConfigPath(path, key);

            // Scalars and strings bind through GetValue with the fallback. Other types bind a
            // whole section, and a section that binds to null yields the fallback.
            if (typeof(T).IsValueType || typeof(T) == typeof(string)) {
                var value1 = configuration.GetValue<T>(confPath, defaultValue);
                return value1 is null ? defaultValue : value1;
            }

            var value = configuration.GetSection(confPath).Get<T>();
            return value is null ? defaultValue : value;
        }

        /// <summary>
        /// Gets the default value for a property.<br />
        /// Will first look in WellKnownSettings.
        /// </summary>
        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static object? GetDefaultValue(string path, string key, object? defaultValue = null) {
            // Untyped entry point. The type comes from well-known metadata when the setting is
            // registered, otherwise from the default's runtime type, otherwise object. A null
            // default is replaced by the well-known default. The per-type compiled delegate then
            // calls GetDefaultValue<T>, so the default configuration can still override the
            // result.
            var defaultValueType = GetDefaultValueType(path, key, defaultValue);
            if (defaultValue is null) { defaultValue = GetWellKnownDefaultValue(path, key, defaultValueType); }
            // DynamicInvoke requires the default to be assignable to the resolved type; the
            // compiled delegate's parameter has exactly that type.
            return GetGetDefaultValueOfTMethod(defaultValueType).DynamicInvoke(path, key, defaultValue);
        }

        /// <summary>
        /// Follows a chain of default members. Each DefaultInfo is read as a static member. If that
        /// yields null, the well-known setting named after the member is looked up to continue the
        /// chain, stopping at the first non-null value or when no DefaultInfo remains. Then the
        /// declared DefaultValue is used, and for value types a zero instance; reference types end
        /// with null.
        /// </summary>
        public static object? GetDefaultValue(WellKnownSettingItem setting, Type? defaultValueType = null) {
            object? value = null;
            var current = setting;
            while (value is null && current?.DefaultInfo is not null) {
                value = current.DefaultInfo.GetValue(null);
                DefaultWellKnownSettingsProvider.Instance.TryGetWellKnownSetting(current.DefaultInfo.Name, out current);
            }
            if (value is not null) { return value; }
            if (setting.DefaultValue is { } settingDefaultValue) { return settingDefaultValue; }
            // The explicit type wins over the registered property type, so callers get a zero
            // value of the type they expect.
            var type = defaultValueType ?? setting.PropertyType;
            if (type is null || !type.IsValueType) { return null; }
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Null when the path and key are not registered.
        /// </summary>
        internal static object? GetWellKnownDefaultValue(string path, string key, Type defaultValueType) {
            if (DefaultWellKnownSettingsProvider.Instance.TryGetWellKnownSetting(path, key, out var wellKnownSetting)) {
                return GetDefaultValue(wellKnownSetting, defaultValueType);
            }
            return null;
        }

        /// <summary>
        /// Registered settings dictate the type even when the caller's default has a different
        /// runtime type.
        /// </summary>
        private static Type GetDefaultValueType(string path, string key, object? defaultValue) {
            if (DefaultWellKnownSettingsProvider.Instance.TryGetWellKnownSetting(path, key, out var wkset)) {
                return wkset.PropertyType;
            }
            return defaultValue?.GetType() ?? typeof(object);
        }

        /// <summary>
        /// Builds a compiled lambda (path, key, defaultValue) =&gt; GetDefaultValue&lt;T&gt;(path,
        /// key, defaultValue) once per type and caches it. GetOrAdd may run the factory more than
        /// once under contention, but only one delegate is kept.
        /// </summary>
        private static Delegate GetGetDefaultValueOfTMethod(Type type) => _getDefaultValueOfTMethods.GetOrAdd(type, t => {
            // Find method GetDefaultValue<T>(string, string, T)
            var method = _getDefaultValueOfTMethodInfo.MakeGenericMethod(t);
            var pathParam = Expression.Parameter(typeof(string), "path");
            var keyParam = Expression.Parameter(typeof(string), "key");
            var defaultValueParam = Expression.Parameter(t, "defaultValue");
            var methodCallExpression = Expression.Call(method, pathParam, keyParam, defaultValueParam);
            return Expression.Lambda(typeof(Func<,,,>).MakeGenericType(typeof(string), typeof(string), t, t), methodCallExpression, pathParam, keyParam, defaultValueParam).Compile();
        });

        /// <summary>
        /// Falls back to default(T), which is null for reference and nullable types.
        /// </summary>
        public static T GetValue<T>(ISettingsDatabase settingDatabase, string path, string key) {
            return GetValue(settingDatabase, path, key, default(T))!;
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static T? GetValue<T>(ISettingsDatabase settingDatabase, string path, string key, T defaultValue) {
            // A configuration, when available, replaces the settings database for reads. The
            // database argument is then ignored, and absent keys resolve through GetDefaultValue.
            // Without a configuration, the stored entry is converted by ConvertFrom, with the
            // resolved default used for absent values.
            if (LegacyInitialization.TryGetConfiguration(out var configuration)) {
                // use configuration data from config.json
                var confPath = SettingsUtilities.GetConfigPath(path, key);
                if (typeof(T).IsValueType || typeof(T) == typeof(string)) {
                    // ConfigurationBinder.GetValue returns the fallback only when the key is
                    // absent; a present value that cannot be converted to T throws.
                    return configuration.GetValue<T>(confPath, GetDefaultValue(path, key, defaultValue));
                }

                var value = configuration.GetSection(confPath).Get<T>();
                // Complex types bind the whole section; an empty binding result falls back to the
                // resolved default.
                return value is null ? GetDefaultValue(path, key, defaultValue) : value;
            } else {
                // use legacy config approach
                return ConvertFrom(GetEntry(settingDatabase, path, key)?.Value, GetDefaultValue(path, key, defaultValue));
            }
        }

        public static T GetValue<T>(string path, string key) {
            return GetValue<T>(LegacySettings.Global, path, key)!;
        }

        public static T GetValue<T>(string path, string key, T defaultValue) {
            return GetValue(LegacySettings.Global, path, key, defaultValue)!;
        }

        /// <summary>
        /// A null database yields null instead of throwing, which lets GetValue fall back to
        /// defaults.
        /// </summary>
        private static Setting? GetEntry(ISettingsDatabase? settingDatabase, string path, string key) {
            if (settingDatabase is null) { return null; }
            return settingDatabase.Get(path, key);
        }

        #endregion

        #region GUID

        /// <summary>
        /// Reads from the global database with Guid.Empty as the default.
        /// </summary>
        public static Guid GetGuid(string path, string key) {
            return GetGuid(LegacySettings.Global, path, key);
        }

        public static Guid GetGuid(string path, string key, Guid defaultValue) {
            return GetGuid(LegacySettings.Global, path, key, defaultValue);
        }

        public static Guid GetGuid(ISettingsDatabase settingDatabase, string path, string key) {
            return GetGuid(settingDatabase, path, key, Guid.Empty);
        }

        /// <summary>
        /// Reads as Guid? with a non-null default, so Value does not throw.
        /// </summary>
        public static Guid GetGuid(ISettingsDatabase settingDatabase, string path, string key, Guid defaultValue) {
            return GetValue<Guid?>(settingDatabase, path, key, defaultValue)!.Value;
        }

        #endregion

        #region Integer

        /// <summary>
        /// Zero is the fallback when neither the store nor the default configuration has a value.
        /// </summary>
        public static int GetInt(string path, string key) {
            return GetInt(path, key, 0)!.Value;
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static int? GetInt(string path, string key, int? defaultValue) {
            return GetInt(LegacySettings.Global, path, key, defaultValue);
        }

        public static int GetInt(ISettingsDatabase settingDatabase, string path, string key) {
            return GetInt(settingDatabase, path, key, 0)!.Value;
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static int? GetInt(ISettingsDatabase settingDatabase, string path, string key, int? defaultValue) {
            // T is inferred as int?, so a null default lets absent values stay null.
            return GetValue(settingDatabase, path, key, defaultValue);
        }

        #endregion

        /// <summary>
        /// Untyped read from the global database.
        /// </summary>
        public static object? GetObject(string path, string key) => GetObject(LegacySettings.Global, path, key);

        /// <summary>
        /// Registered settings are read through GetValue&lt;T&gt; of their declared type via a
        /// cached reflection wrapper, so the result is already converted. Otherwise, when a
        /// configuration exists, any key without child sections is answered from it, returning null
        /// when absent. Only keys with children, or the absence of a configuration, fall through to
        /// the settings database.
        /// </summary>
        public static object? GetObject(ISettingsDatabase settingDatabase, string path, string key) {
            if (DefaultWellKnownSettingsProvider.Instance.TryGetWellKnownSetting(path, key, out var wellKnownSetting)) {
                return GetGetValueOfTMethod(wellKnownSetting.PropertyType)(settingDatabase, path, key);
            }

            if (LegacyInitialization.TryGetConfiguration(out var configuration)) {
                var confPath = SettingsUtilities.GetConfigPath(path, key);
                if (!configuration.GetSection(confPath).GetChildren().Any()) {
                    return configuration.GetValue<object>(confPath);
                }
            }

            // legacy config approach
            return GetEntry(settingDatabase, path, key)?.Value;
        }

        /// <summary>
        /// Caches a closure that calls GetValue&lt;T&gt; through MethodInfo.Invoke; exceptions from
        /// the call arrive wrapped in TargetInvocationException.
        /// </summary>
        private static Func<ISettingsDatabase, string, string, object?> GetGetValueOfTMethod(Type type) => _getValueOfTMethods.GetOrAdd(type, t => {
            // Find method GetValue<T>(ISettingsDatabase, string, string)
            var method = _getValueOfTMethodInfo.MakeGenericMethod(t);
            return (settingDatabase, path, key) => method.Invoke(null, new object[] { settingDatabase, path, key })!;
        });

        /// <summary>
        /// Liest alten Werte vom letzten Programmstart
        /// </summary>
        public static Dictionary<string, string> GetOldValues() {
            // Returns a case-insensitive copy, so "sysdbdir" matches "SysDbDir"; an absent setting
            // gives an empty dictionary. Callers may change the returned dictionary and must call
            // SetOldValues to persist it.
            return GetValue<Dictionary<string, string>>(DefaultPathSys, "OldValues")?.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Speichert alten Werte vom letzten Programmstart
        /// </summary>
        public static void SetOldValues(IReadOnlyDictionary<string, string> oldValues) {
            // Stored encrypted in the global database; a dictionary that IsEqual judges equal to
            // the stored one is not rewritten.
            SetEncryptedValue(LegacySettings.Global, DefaultPathSys, "OldValues", oldValues);
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        private static string? GetOldValue(IReadOnlyDictionary<string, string> oldValues, string key, string? defaultValue = null) {
            return oldValues.TryGetValue(key, out var result) ? result : defaultValue;
        }

        private static T GetOldValue<T>(IReadOnlyDictionary<string, string> oldValues, string key, T defaultValue)
                where T : struct {
            var result = GetOldValue(oldValues, key);
            // The stored text is serialized to a JSON string literal and deserialized to T with
            // the shared options, reversing how RememberCurrentValues stored the enum.
            return result is null ? defaultValue : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(result), SettingsUtilities.JsonSerializerOptions);
        }

        #region Setting string value

        /// <summary>
        /// Typed write with default(T) as the default.
        /// </summary>
        public static void SetValue<T>(ISettingsDatabase settingDatabase, string path, string key, T value) {
            SetValue(settingDatabase, path, key, value, default(T)!);
        }

        /// <summary>
        /// These overloads fix the conventional default for each type: false, 0, Guid.Empty or an
        /// empty string. Writing that value removes the entry, unless the default configuration
        /// defines a different default for the key.
        /// </summary>
        public static void SetValue(ISettingsDatabase settingDatabase, string path, string key, bool value) {
            SetValue(settingDatabase, path, key, value, false);
        }

        public static void SetValue(ISettingsDatabase settingDatabase, string path, string key, int value) {
            SetValue(settingDatabase, path, key, value, 0);
        }

        public static void SetValue(ISettingsDatabase settingDatabase, string path, string key, Guid value) {
            SetValue(settingDatabase, path, key, value, Guid.Empty);
        }

        public static void SetValue(ISettingsDatabase settingDatabase, string path, string key, string? value) {
            SetValue(settingDatabase, path, key, value, string.Empty);
        }

        public static void SetValue(string path, string key, bool value) {
            SetValue(path, key, value, false);
        }

        public static void SetValue(string path, string key, int value) {
            SetValue(path, key, value, 0);
        }

        public static void SetValue(string path, string key, Guid value) {
            SetValue(path, key, value, Guid.Empty);
        }

        public static void SetValue(string path, string key, string value) {
            SetValue(path, key, value, string.Empty);
        }

        public static void SetValue(string path, string key, object? value) {
            SetValue(path, key, value, null);
        }

        /// <summary>
        /// Untyped write to the global database.
        /// </summary>
        public static void SetValue(string path, string key, object? value, object? defaultValue) {
            SetValue(LegacySettings.Global, path, key, value, defaultValue);
        }

        /// <summary>
        /// Defaults to default(T) and writes to the global database.
        /// </summary>
        public static void SetValue<T>(string path, string key, T value, T defaultValue = default!) {
            SetValue(LegacySettings.Global, path, key, value, defaultValue);
        }

        /// <summary>
        /// Untyped write. The value is compared with the resolved default first and replaced by
        /// null when equal, so storing the default deletes the entry instead of persisting it. The
        /// event carries the caller's original value, not the nulled one.
        /// </summary>
        public static void SetValue(ISettingsDatabase settingDatabase, string path, string key, object? value, object? defaultValue) {
            if (settingDatabase is null) {
                throw new InvalidOperationException("Die gewählte Ziel-Datenbank wurde nicht gefunden");
            }

            var newValue = value;
            var defaultValue2 = GetDefaultValue(path, key, defaultValue);
            // IsEqual is called as an extension method on a possibly null value; a value of 0 with
            // a resolved default of 0 becomes null here.
            if (value.IsEqual(defaultValue2)) { value = null; }
            var setting = settingDatabase.Get(path, key);
            var isNew = setting is null; // aktuellen Wert holen
            if (setting is null) {
                if (value is null) { return; }
                // A new record is first seeded with the default, so the old value reported in the
                // event for a new entry is that default.
                setting = new Setting(path, key, defaultValue2); // Defaultwert einmalig merken (und als Dropdown benutzen)
            }
            //  Wert setzen
            var oldValue = setting.Value;
            // Both null means nothing is stored and nothing needs storing.
            if (oldValue is null && value is null) { return; }
            // An unchanged existing entry skips the write and the event. New entries always reach
            // the write, because their value is non-null at this point.
            if (!isNew && oldValue.IsEqual(value)) { return; }
            setting = setting with { Value = value };
            // A null value here always belongs to an existing entry being reset to its default.
            if (value is null) {
                // wieder löschen, wenn wir auf Defaultwert gehen wollen
                if (!isNew) { settingDatabase.Delete(path, key); }
            } else {
                settingDatabase.Set(setting);
            }
            OnConfigurationChanged(setting, newValue, oldValue, defaultValue2);
        }

        /// <summary>
        /// Typed write following the same flow. The default comparison happens at each decision
        /// instead of nulling the value. The stored value is converted to T with ConvertFrom before
        /// comparing, so a stored string "5" equals an int 5. The event reports the raw stored
        /// value as the old value.
        /// </summary>
        public static void SetValue<T>(ISettingsDatabase settingDatabase, string path, string key, T value, T defaultValue) {
            if (settingDatabase is null) {
                throw new InvalidOperationException("Die gewählte Ziel-Datenbank wurde nicht gefunden");
            }

            var defaultValue2 = GetDefaultValue(path, key, defaultValue); // Defaultwert holen
            // aktuellen Wert holen
            var setting = settingDatabase.Get(path, key);
            var isNew = setting is null;
            if (setting is null) {
                // No entry and nothing non-default to store: return without creating one.
                if (value is null || value.IsEqual(defaultValue2)) { return; }
                setting = new Setting(path, key, defaultValue2); // Defaultwert einmalig merken (und als Dropdown benutzen)
            }
            var remindedValue = setting.Value;
            // Conversion uses default(T) as fallback, so an empty stored value compares as
            // default(T).
            var oldValue = ConvertFrom<T>(setting.Value, default!);
            if (oldValue is null && value is null) { return; }
            //  Wert setzen
            if (!isNew && oldValue.IsEqual(value)) { return; }
            setting = setting with { Value = value }; // use reference type instead of generic type to store the setting in database
            // A value equal to the resolved default deletes an existing entry; a new entry never
            // gets here with such a value because of the early return above.
            if (value is null || value.IsEqual(defaultValue2)) {
                // wieder löschen, wenn wir auf Defaultwert gehen wollen
                if (!isNew) { settingDatabase.Delete(path, key); }
            } else {
                settingDatabase.Set(setting);
            }
            OnConfigurationChanged(setting, value, remindedValue, defaultValue2);
        }

        /// <summary>
        /// Conversion order: null or DBNull gives the fallback, and a value already of type T is
        /// returned as is. A string goes through DeserializeString, and any other object is
        /// serialized to JSON and deserialized as T. A null deserialization result also falls back.
        /// </summary>
        private static T? ConvertFrom<T>(object? value, T defaultValue = default!) {
            var result = value switch {
                null or DBNull => defaultValue,
                T x            => x,
                string str     => DeserializeString<T>(str) ?? defaultValue,
                _              => DeserializeDocument<T>(JsonSerializer.SerializeToDocument(value)) ?? defaultValue,
            };
            return result;
        }

        /// <summary>
        /// All JSON conversion uses the shared SettingsUtilities options, so converters configured
        /// there apply to every read.
        /// </summary>
        internal static T? DeserializeDocument<T>(JsonDocument document) {
            return JsonSerializer.Deserialize<T>(document, SettingsUtilities.JsonSerializerOptions);
        }

        /// <summary>
        /// The string is first wrapped as a JSON string literal and deserialized to T, which covers
        /// T = string and string-based conversions the shared options allow. If that throws, the
        /// type's TypeDescriptor converter parses the text with the invariant culture, so "42"
        /// still becomes 42 for int.
        /// </summary>
        internal static T? DeserializeString<T>(string value) {
            try {
                return DeserializeDocument<T>(JsonSerializer.SerializeToDocument(value));
            } catch {
                return (T?)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
        }

        #endregion

        /// <summary>
        /// Null-forgiving: an absent value can still return null unless the default configuration
        /// defines one.
        /// </summary>
        public static string GetString(string path, string key) {
            return GetString(LegacySettings.Global, path, key)!;
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static string? GetString(string path, string key, string? defaultValue) {
            return GetString(LegacySettings.Global, path, key, defaultValue);
        }

        public static string GetString(ISettingsDatabase settingDatabase, string path, string key) {
            return GetString(settingDatabase, path, key, null)!;
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static string? GetString(ISettingsDatabase settingDatabase, string path, string key, string? defaultValue) {
            return GetValue(settingDatabase, path, key, defaultValue);
        }

        #region Global

        /// <summary>
        /// A fresh case-insensitive copy wrapped read-only; assigning persists the whole dictionary
        /// encrypted.
        /// </summary>
        [SettingsPath("/settings", "OldValues")]
        [SettingsProperty(true)]
        public static IReadOnlyDictionary<string, string> SysOldValues {
            get => new ReadOnlyDictionary<string, string>(GetOldValues());
            set => SetOldValues(value);
        }

        #endregion
        #region /datenbank

        /// <summary>
        /// Unbearbeitetes Datenbank-Verzeichnis: Bei Variablen wird dies vor dem Zugriff ausgewertet, daher muss man generell aufpassen, falls Pfaddaten an Dritte oder ins Setup-Paket weitergegeben werden sollen!
        /// </summary>
        /// <remarks>
        /// Der Pfad wird erst <b>expandiert</b> wenn er aus dieser Datei geladen wird aber für externe Verwendung im Programm ist dieser Schritt
        /// zu dem Zeitpunkt nicht gewünscht.
        /// Bei der 
        /// <see cref="SysDbDir"/> werden die Pfadvariablen ausgewertet und zum verwendeten Pfad expandiert.
        /// </remarks>
        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.Data))]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysDbDirUnexpandedDefault))]
        public static string SysDbDirUnexpanded {
            // The getter always ends in a directory separator, and the default comes from the
            // office default database directory. The setter passes the same default, so writing
            // that exact path deletes the entry.
            get => DFile.AddDirSeparator(GetString(DefaultPathDb, nameof(DDatabaseSetting.Data), SysDbDirUnexpandedDefault));
            set => SetValue(DefaultPathDb, nameof(DDatabaseSetting.Data), value, SysDbDirUnexpandedDefault);
        }

        public static string SysDbDirUnexpandedDefault => DOffice.DefaultDbDir;

        /// <summary>
        /// Environment-variable placeholders such as %APPDATA% are resolved on each read, while the
        /// setter stores the text unexpanded.
        /// </summary>
        public static string? SysDbDir {
            get { return Environment.ExpandEnvironmentVariables(SysDbDirUnexpanded); }
            set { SysDbDirUnexpanded = value!; }
        }

        /// <summary>
        /// Expanded database file name; the stored and default forms stay unexpanded.
        /// </summary>
        public static string? SysDbName {
            get { return Environment.ExpandEnvironmentVariables(SysDbNameUnexpanded); }
            set { SysDbNameUnexpanded = value!; }
        }

        /// <summary>
        /// ACHTUNG: Der Pfad wird <b>nicht expandiert</b> und enthält ggf. Verweise auf einen änderbaren Pfad. Die Datenbank befindet sich<br />
        /// wenn nicht explizit angegeben im Datenbank-Verzeichnis.
        /// </summary>
        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbName))]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysDbNameUnexpandedDefault))]
        public static string? SysDbNameUnexpanded {
            // An absent entry reads as the default derived from the unexpanded database directory.
            get => GetString(DefaultPathDb, nameof(DDatabaseSetting.DbName), SysDbNameUnexpandedDefault);
            set => SetValue(DefaultPathDb, nameof(DDatabaseSetting.DbName), value, SysDbNameUnexpandedDefault);
        }

        /// <summary>
        /// Defaults to office.fdb inside the unexpanded database directory, so relocating the
        /// directory also moves the default file.
        /// </summary>
        public static string? SysDbNameUnexpandedDefault {
            get {
                return Path.Combine(SysDbDirUnexpanded!, "office.fdb");
            }
        }

        /// <summary>
        /// ACHTUNG: Der Pfad wird <b>nicht expandiert</b> und enthält ggf. Verweise auf einen änderbaren Pfad
        /// </summary>
        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbServerName))]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysDbNameForServerUnexpandedDefault))]
        public static string? SysDbNameForServerUnexpanded {
            // Unexpanded server database name; writing the default text removes the entry.
            get => GetString(DefaultPathDb, nameof(DDatabaseSetting.DbServerName), SysDbNameForServerUnexpandedDefault);
            set => SetValue(DefaultPathDb, nameof(DDatabaseSetting.DbServerName), value, SysDbNameForServerUnexpandedDefault);
        }

        public static string? SysDbNameForServerUnexpandedDefault => "datenbank-server-name-oder-ip:datenbank-datei-oder-alias";

        /// <summary>
        /// Expanded on each read, like SysDbName.
        /// </summary>
        public static string? SysDbNameForServer {
            get { return Environment.ExpandEnvironmentVariables(SysDbNameForServerUnexpanded); }
            set { SysDbNameForServerUnexpanded = value!; }
        }

        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbType))]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysDbTypeDefault))]
        public static DDatabaseType SysDbType {
            // Stored as text and parsed case-insensitively; unknown text falls back to the
            // embedded default.
            get => GetEnum<DDatabaseType>(DefaultPathDb, nameof(DDatabaseSetting.DbType), SysDbTypeDefault);
            set => SetValue(DefaultPathDb, nameof(DDatabaseSetting.DbType), value, SysDbTypeDefault);
        }

        public static DDatabaseType SysDbTypeDefault => DDatabaseType.Embedded;

        /// <summary>
        /// Der Benutzername der Datenbank
        /// </summary>
        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbUserName))]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysDbUserNameDefault))]
        public static string SysDbUserName {
            // Stored encrypted. The getter falls back to the default user name when nothing is
            // stored. The setter writes without a default comparison, so even the default name is
            // persisted.
            get => GetString(LegacySettings.Global, DefaultPathDb, nameof(DDatabaseSetting.DbUserName)) ?? SysDbUserNameDefault;
            set => SetEncryptedValue(LegacySettings.Global, DefaultPathDb, nameof(DDatabaseSetting.DbUserName), value);
        }

        public static string SysDbUserNameDefault => "SYSDBA";

        /// <summary>
        /// Das Benutzerpasswort der Datenbank
        /// </summary>
        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbUserPwd))]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysDbUserPasswordDefault))]
        public static string SysDbUserPassword {
            // Stored encrypted, with the same fallback and write rules as the user name.
            get => GetString(LegacySettings.Global, DefaultPathDb, nameof(DDatabaseSetting.DbUserPwd)) ?? SysDbUserPasswordDefault;
            set => SetEncryptedValue(LegacySettings.Global, DefaultPathDb, nameof(DDatabaseSetting.DbUserPwd), value);
        }

        public static string SysDbUserPasswordDefault => "masterkey";

        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbLegacy))]
        public static bool SysDbLegacy {
            // Plain flag; false when absent.
            get => GetBool(DefaultPathDb, nameof(DDatabaseSetting.DbLegacy));
            set => SetValue(DefaultPathDb, nameof(DDatabaseSetting.DbLegacy), value);
        }

        #endregion
        #region /settings

        /// <summary>
        /// Still read by OluempCertificateValidationModeDefault to derive the default validation
        /// mode.
        /// </summary>
        [SettingsPath(DefaultPathSys, "CertAskForException")]
        [Obsolete("Use OluempCertificateValidationMode instead")]
        public static bool SysCertAskForException {
            get => GetBool(DefaultPathSys, "CertAskForException");
            set => SetValue(DefaultPathSys, "CertAskForException", value);
        }
        [SettingsPath(DefaultPathSys, "LegacyTls")]
        public static bool SysLegacyTls {
            get => GetBool(DefaultPathSys, "LegacyTls");
            set => SetValue(DefaultPathSys, "LegacyTls", value);
        }

        [SettingsPath(DefaultPathSys, "CertExceptionFingerprints")]
        public static string? SysCertExceptionFingerprints {
            get => GetString(DefaultPathSys, "CertExceptionFingerprints");
            set => SetValue(DefaultPathSys, "CertExceptionFingerprints", value);
        }

        [SettingsPath(DefaultPathSys, "DisableBoundSessions")]
        public static bool SysDisableBoundSessions {
            get => GetBool(DefaultPathSys, "DisableBoundSessions");
            set => SetValue(DefaultPathSys, "DisableBoundSessions", value);
        }

        [SettingsPath(DefaultPathSys, "OstcTest")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysOstcTestDefault))]
        public static bool SysOstcTest {
            // The default depends on the environment, so the same stored state can read
            // differently after the environment changes. A value equal to the current default is
            // not stored.
            get => GetBool(DefaultPathSys, "OstcTest", SysOstcTestDefault)!.Value;
            set => SetValue(DefaultPathSys, "OstcTest", value, SysOstcTestDefault);
        }

        /// <summary>
        /// True only in the Test and itsgTestPortal environments.
        /// </summary>
        public static bool SysOstcTestDefault {
            get {
                var environment = SysEnvironment;
                return environment == OfficeEnvironment.Test || environment == OfficeEnvironment.itsgTestPortal;
            }
        }

        [SettingsPath(DefaultPathSys, "OstcLegacyV20")]
        public static bool SysOstcLegacyV20 {
            get => GetBool(DefaultPathSys, "OstcLegacyV20");
            set => SetValue(DefaultPathSys, "OstcLegacyV20", value);
        }

        [SettingsPath(DefaultPathSys, "OstcNoExpiryCheck")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysOstcNoExpiryCheckDefault))]
        public static bool SysOstcNoExpiryCheck {
            // Same environment-dependent default rule as SysOstcTest.
            get => GetBool(DefaultPathSys, "OstcNoExpiryCheck", SysOstcNoExpiryCheckDefault)!.Value;
            set => SetValue(DefaultPathSys, "OstcNoExpiryCheck", value, SysOstcNoExpiryCheckDefault);
        }

        public static bool SysOstcNoExpiryCheckDefault {
            get {
                var environment = SysEnvironment;
                return environment == OfficeEnvironment.Test || environment == OfficeEnvironment.itsgTestPortal;
            }
        }

        /// <summary>
        /// Product-named folder under the user's documents, created on every read.
        /// </summary>
        public static string SysUserDataDir {
            get {
                var product = DOffice.Product;
                if (string.IsNullOrEmpty(product)) { product = "QUANEDEX Office"; }
                // Without a product name the folder "QUANEDEX Office" in the user's documents is
                // used.
                var result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), product!);
                DOffice.EnsurePathExists(result);
                return DFile.AddDirSeparator(result);
            }
        }

        [SettingsPath(DefaultPathSys, "Export_Default", IsUser=true)]
        public static string SysExportDefault {
            // Uses the per-user export directory when it is set and can be created. Any exception
            // while creating it falls back to the Export folder under the user data directory.
            get {
                var result = GetString(LegacySettings.User, DefaultPathSys, "Export_Default");
                if (result is not null and {Length: > 0 }) {
                    try {
                        DOffice.EnsurePathExists(result);
                        return DFile.AddDirSeparator(result);
                    } catch { }
                }
                // The default already carries a trailing separator and is created here as well.
                result = SysExportDefaultDefault;
                DOffice.EnsurePathExists(result);
                return result;
            }
            set => SetValue(LegacySettings.User, DefaultPathSys, "Export_Default", value);
        }

        public static string SysExportDefaultDefault => DFile.AddDirSeparator(Path.Combine(SysUserDataDir, "Export"));

        [SettingsPath(DefaultPathSys, "Export_Stammdaten", IsUser=true)]
        public static string SysExportStammdaten {
            get {
                var result = GetString(LegacySettings.User, DefaultPathSys, "Export_Stammdaten");
                // Falls back to the Stammdaten folder without a company level.
                if (string.IsNullOrEmpty(result)) { result = GetExportStammdatenFirma(null); }
                return DFile.AddDirSeparator(result);
            }
            set => SetValue(LegacySettings.User, DefaultPathSys, "Export_Stammdaten", value);
        }

        [SettingsPath(DefaultPathSys, "ConnectionTimeout")]
        [SettingsProperty(DefaultValue = 30)]
        public static int SysConnectionTimeout {
            // The default of 30 applies when the entry is absent; storing 30 removes it.
            get => GetInt(DefaultPathSys, "ConnectionTimeout", 30)!.Value;
            set => SetValue(DefaultPathSys, "ConnectionTimeout", value, 30);
        }

        [SettingsPath(DefaultPathSys, "BackupUploadFile")]
        public static string? SysBackupUploadFile {
            get => GetString(DefaultPathSys, "BackupUploadFile");
            set => SetValue(DefaultPathSys, "BackupUploadFile", value);
        }

        [SettingsPath(DefaultPathSys, "OfficeVariant")]
        public static DOfficeVariant SysOfficeVariant {
            // Unparsable or absent text gives the default office variant.
            get => GetEnum(DefaultPathSys, "OfficeVariant", DOfficeVariant.QuanedexOffice);
            set => SetValue(DefaultPathSys, "OfficeVariant", value, DOfficeVariant.QuanedexOffice);
        }

        [SettingsPath(DefaultPathDb, "DbCompressCount")]
        [SettingsProperty(true, DefaultValue = 0)]
        [Obsolete]
        public static int SysDbCompressCount {
            // Obsolete: always reads 0 and ignores writes.
            get => 0;
            set { }
        }

        [SettingsPath(DefaultPathDb, "CompactMaxTime")]
        [SettingsProperty(true, DefaultValue = 5)]
        [Obsolete]
        public static int SysDbCompressInterval {
            // Obsolete: always reads 5 and ignores writes.
            get => 5;
            set { }
        }

        [SettingsPath(DefaultPathDb, "DbUpdateEver")]
        public static bool SysDbUpdateAlways {
            get => GetBool(DefaultPathDb, "DBUpdateEver");
            set => SetValue(DefaultPathDb, "DBUpdateEver", value);
        }

        [SettingsPath(DefaultPathDb, "DbUpdateForLockedDb")]
        public static bool SysDbAllowLockedDbBackup {
            get => GetBool(DefaultPathDb, "DBUpdateForLockedDB");
            set => SetValue(DefaultPathDb, "DBUpdateForLockedDB", value);
        }

        /// <summary>
        /// Verschlüsseltes Passwort der Datenbank
        /// </summary>
        [SettingsPath(DefaultPathDb, "DbPwd")]
        [SettingsProperty(DefaultValue = "")]
        public static string SysDbPwd {
            // Stored encrypted; an absent entry reads as an empty string.
            get { return GetString(DefaultPathDb, "DbPwd") ?? string.Empty; }
            set {
                // The current password goes into the history before the new one is written;
                // reversing these steps would record the new password as an old one.
                RememberOldPassword(SysDbPwd);
                SetEncryptedValue(LegacySettings.Global, DefaultPathDb, "DbPwd", value);
            }
        }

        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbVersion))]
        public static int SysDbVersion {
            // Zero when absent.
            get => GetInt(DefaultPathDb, nameof(DDatabaseSetting.DbVersion));
            set => SetValue(DefaultPathDb, nameof(DDatabaseSetting.DbVersion), value);
        }

        [SettingsPath(DefaultPathDb, nameof(DDatabaseSetting.DbVersionNew))]
        public static int SysDbVersionNew {
            get => GetInt(DefaultPathDb, nameof(DDatabaseSetting.DbVersionNew));
            set => SetValue(DefaultPathDb, nameof(DDatabaseSetting.DbVersionNew), value);
        }



        /// <summary>
        /// Datensicherung folder under the user data directory, created on every read.
        /// </summary>
        public static string SysBackupDirDefault {
            get {
                var result = Path.Combine(SysUserDataDir, "Datensicherung");
                DOffice.EnsurePathExists(result);
                return DFile.AddDirSeparator(result);
            }
        }

        [SettingsPath(DefaultPathSys, "BackupDir", IsUser=true)]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysBackupDirDefault))]
        public static string SysBackupDir {
            // User-level value with a trailing separator. The setter passes no explicit default,
            // so the string overload's empty default applies.
            get => DFile.AddDirSeparator(GetString(LegacySettings.User, DefaultPathSys, "BackupDir", SysBackupDirDefault));
            set => SetValue(LegacySettings.User, DefaultPathSys, "BackupDir", value);
        }

        [SettingsPath(DefaultPathSetup, "InstallPfad")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysInstallDirDefault))]
        public static string SysInstallDir {
            // The setter compares against an empty default rather than SysInstallDirDefault, so
            // writing the default path stores it explicitly.
            get => DFile.AddDirSeparator(GetString(DefaultPathSetup, "InstallPfad", SysInstallDirDefault));
            set => SetValue(DefaultPathSetup, "InstallPfad", value);
        }

        [SettingsPath(DefaultPathBackup, "SelectedTab")]
        public static int SysBackupTab {
            get => GetInt(DefaultPathBackup, "SelectedTab");
            set => SetValue(DefaultPathBackup, "SelectedTab", value);
        }

        [SettingsPath(DefaultPathBackup, "BackupDlg")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysBackupDlg {
            // Defaults to true; writing true removes the entry.
            get => GetBool(DefaultPathBackup, "BackupDlg", true)!.Value;
            set => SetValue(DefaultPathBackup, "BackupDlg", value, true);
        }

        [SettingsPath(DefaultPathBackup, "LastBackup")]
        public static DateTime? SysLastBackup {
            // The stored value may be in any shape GetDateTime accepts; writing null removes the
            // entry.
            get => GetDateTime(DefaultPathBackup, "LastBackup");
            set => SetValue(DefaultPathBackup, "LastBackup", value, null);
        }

        [SettingsPath(DefaultPathSys, "LastStart")]
        public static DateTime? SysLastStart {
            // Same rules as SysLastBackup, under the settings path.
            get => GetDateTime(DefaultPathSys, "LastStart");
            set => SetValue(DefaultPathSys, "LastStart", value, null);
        }

        [SettingsPath(DefaultPathSys, "LastOutdatedOsWarning")]
        public static DateTime? SysLastOutdatedOsWarning {
            get => GetDateTime(DefaultPathSys, "LastOutdatedOsWarning");
            set => SetValue(DefaultPathSys, "LastOutdatedOsWarning", value, null);
        }

        [Obsolete("Das Patchlevel ist veraltet und sollte durch Quanedex.Common.DApplicationVersion.GetCurrentVersionString() ersetzt werden.")]
        [SettingsPath(DefaultPathSys, "Current Patchlevel")]
        [SettingsProperty(Internal = true, DefaultValue = "")]
        public static string SysPatchlevel {
            // An absent entry reads as an empty string.
            get => GetString(DefaultPathSys, "Current Patchlevel") ?? string.Empty;
            set => SetValue(DefaultPathSys, "Current Patchlevel", value);
        }

        [SettingsPath(DefaultPathSys, "CustomerLogin")]
        public static string? SysCustomerLogin {
            // Null when absent; together with the password it feeds SysCustomerCredentials.
            get => GetString(DefaultPathSys, "CustomerLogin");
            set => SetValue(DefaultPathSys, "CustomerLogin", value);
        }

        [SettingsPath(DefaultPathSys, "CustomerPassword")]
        public static SecureString? SysCustomerPassword {
            // Stored encrypted as plain text and turned into a SecureString on each read.
            // Assigning converts through ToUnsecureString before the encrypted write.
            get => GetString(LegacySettings.Global, DefaultPathSys, "CustomerPassword")?.ToSecureString();
            set => SetEncryptedValue(LegacySettings.Global, DefaultPathSys, "CustomerPassword", value.ToUnsecureString());
        }

        [SettingsPath(DefaultPathSys, "SelectedConfigTab")]
        public static int SysSelectedConfigTab {
            get => GetInt(DefaultPathSys, "SelectedConfigTab");
            set => SetValue(DefaultPathSys, "SelectedConfigTab", value);
        }

        [SettingsPath(DefaultPathSys, "DefaultModule")]
        public static int SysDefaultModule {
            get => GetInt(DefaultPathSys, "DefaultModule");
            set => SetValue(DefaultPathSys, "DefaultModule", value);
        }

        [SettingsPath(DefaultPathSys, "ShowDefaultModule")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysShowDefaultModule {
            get => GetBool(DefaultPathSys, "ShowDefaultModule", true)!.Value;
            set => SetValue(DefaultPathSys, "ShowDefaultModule", value, true);
        }

        [SettingsPath(DefaultPathSys, "BgColor")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysBgColorDefault))]
        public static int SysBgColor {
            // Stored as "#RRGGBB" text; when it is absent or unparsable the corporate background
            // color is used. Writing that color removes the entry, because both sides are
            // formatted the same way.
            get => GetColor(DefaultPathSys, "BgColor") ?? SysBgColorDefault;
            set => SetValue(DefaultPathSys, "BgColor", ConvertIntToColor(value), ConvertIntToColor(SysBgColorDefault));
        }

        [SettingsPath(DefaultPathSys, "ShowTermin")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysDates {
            // Defaults to true; writing true removes the entry.
            get => GetBool(DefaultPathSys, "ShowTermin", true)!.Value;
            set => SetValue(DefaultPathSys, "ShowTermin", value, true);
        }

        [SettingsPath(DefaultPathSys, "TransparentTermin")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysDatesTransparent {
            get => GetBool(DefaultPathSys, "TransparentTermin", true)!.Value;
            set => SetValue(DefaultPathSys, "TransparentTermin", value, true);
        }

        [SettingsPath(DefaultPathSys, "NotificationCenterOwnWindow")]
        public static bool SysNotificationCenterOwnWindow {
            get => GetBool(DefaultPathSys, "NotificationCenterOwnWindow");
            set => SetValue(DefaultPathSys, "NotificationCenterOwnWindow", value);
        }

        [SettingsPath(DefaultPathSys, "DigitalTermin")]
        public static bool SysDatesDigital {
            get => GetBool(DefaultPathSys, "DigitalTermin");
            set => SetValue(DefaultPathSys, "DigitalTermin", value);
        }

        [SettingsPath(DefaultPathSys, "ToolTip")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysTooltips {
            get => GetBool(DefaultPathSys, "ToolTip", true)!.Value;
            set => SetValue(DefaultPathSys, "ToolTip", value, true);
        }

        [SettingsPath(DefaultPathSys, "PraxisTipp")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysTipDlg {
            get => GetBool(DefaultPathSys, "PraxisTipp", true)!.Value;
            set => SetValue(DefaultPathSys, "PraxisTipp", value, true);
        }

        [SettingsPath(DefaultPathSys, "AntialiaseLasche")]
        [SettingsProperty(true, DefaultValue = true)]
        [Obsolete]
        public static bool SysAntialiasHTab {
            // Obsolete: always reads true and ignores writes.
            get => true;
            set { }
        }

        [SettingsPath(DefaultPathSys, "UseADO")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysADO {
            get => GetBool(DefaultPathSys, "UseADO", true)!.Value;
            set => SetValue(DefaultPathSys, "UseADO", value, true);
        }

        [SettingsPath(DefaultPathSys, "UseOnline")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysUseOnline {
            get => GetBool(DefaultPathSys, "UseOnline", true)!.Value;
            set => SetValue(DefaultPathSys, "UseOnline", value, true);
        }

        [SettingsPath(DefaultPathSys, "Div")]
        public static bool SysUseConsultantVersion {
            // Plain flag under key div; false when absent.
            get => GetBool(DefaultPathSys, "div");
            set => SetValue(DefaultPathSys, "div", value);
        }

        [SettingsPath(DefaultPathSys, "UseMultiMandant")]
        [SettingsProperty(Internal = true, DefaultValue = false) ]
        [Obsolete]
        public static bool SysUseMultiMandant {
            // Obsolete: always reads false and ignores writes.
            get => false;
            set { }
        }

        [SettingsPath(DefaultPathSys, "Spooltable")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysClearSpoolTable {
            get => GetBool(DefaultPathSys, "Spooltable", true)!.Value;
            set => SetValue(DefaultPathSys, "Spooltable", value, true);
        }

        [SettingsPath(DefaultPathSys, "ImmerAbschliessen", IsUser=true)]
        public static bool SysFinishAlways {
            // Stored in the user database, so each user has their own value.
            get => GetBool(LegacySettings.User, DefaultPathSys, "ImmerAbschliessen");
            set => SetValue(LegacySettings.User, DefaultPathSys, "ImmerAbschliessen", value);
        }

        [SettingsPath(DefaultPathSys, "LetzterWaehrungsIndex", IsUser=true)]
        public static int SysLastCurrencyIndex {
            get => GetInt(LegacySettings.User, DefaultPathSys, "LetzterWaehrungsIndex");
            set => SetValue(LegacySettings.User, DefaultPathSys, "LetzterWaehrungsIndex", value);
        }

        [SettingsPath(DefaultPathSys, "AktuellerFirmenIndex", IsUser=true)]
        public static int SysCurrentCompanyId {
            // The setter also passes the new id to DOffice, so the stored value and the active
            // company change together.
            get => GetInt(LegacySettings.User, DefaultPathSys, "AktuellerFirmenIndex");
            set {
                SetValue(LegacySettings.User, DefaultPathSys, "AktuellerFirmenIndex", value);
                DOffice.SetCompanyId(value, false);
            }
        }

        [SettingsPath(DefaultPathSys, "Maschinelles_Meldeverfahren_2006")]
        [SettingsProperty(DefaultValue = 2)]
        public static int SysMaschinellesMeldeverfahren2006 {
            // The default of 2 applies when absent; storing 2 removes the entry.
            get { return GetInt(DefaultPathSys, "Maschinelles_Meldeverfahren_2006", 2)!.Value; }
            set { SetValue(DefaultPathSys, "Maschinelles_Meldeverfahren_2006", value, 2); }
        }

        [SettingsPath(DefaultPathSys, "AktiveMitarbeiter", IsUser=true)]
        public static bool SysActiveEmployees {
            get => GetBool(LegacySettings.User, DefaultPathSys, "AktiveMitarbeiter");
            set => SetValue(LegacySettings.User, DefaultPathSys, "AktiveMitarbeiter", value);
        }

        [SettingsPath(DefaultPathOffice, "UVStammdatenabruf", IsUser=true)]
        public static bool SysUVStammdatenabruf {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "UVStammdatenabruf");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "UVStammdatenabruf", value);
        }

        [SettingsPath(DefaultPathOffice, "AktiveKrankenkasse", IsUser=true)]
        public static bool SysActiveKrankenkasse {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "AktiveKrankenkasse");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "AktiveKrankenkasse", value);
        }

        [SettingsPath(DefaultPathOffice, "SetAktiveKrankenkasse", IsUser=true)]
        public static bool SysSetActiveKrankenkasse {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "SetAktiveKrankenkasse");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "SetAktiveKrankenkasse", value);
        }

        [SettingsPath(DefaultPathOffice, "AktiveProjekte", IsUser=true)]
        public static bool SysActiveProjekte {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "AktiveProjekte");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "AktiveProjekte", value);
        }

        [SettingsPath(DefaultPathOffice, "AktiveFirma", IsUser=true)]
        public static bool SysActiveFirma {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "AktiveFirma");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "AktiveFirma", value);
        }

        [SettingsPath(DefaultPathOffice, "BSDNew", IsUser=true)]
        public static bool SysBSDNew {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "BSDNew");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "BSDNew", value);
        }

        [SettingsPath(DefaultPathOffice, "BSDImmerAktualisieren", IsUser=true)]
        public static bool SysBSDImmerAktualisieren {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "BSDImmerAktualisieren");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "BSDImmerAktualisieren", value);
        }

        [SettingsPath(DefaultPathOffice, "BSDHinweisAnzeigen", IsUser=true)]
        public static bool SysBSDHinweisAnzeigen {
            // Defaults to true in the user database.
            get => GetBool(LegacySettings.User, DefaultPathOffice, "BSDHinweisAnzeigen", true)!.Value;
            set => SetValue(LegacySettings.User, DefaultPathOffice, "BSDHinweisAnzeigen", value, true);
        }

        [SettingsPath(DefaultPathSys, "TestdatenVersand")]
        public static bool SysSendTestData {
            get => GetBool(DefaultPathSys, "TestdatenVersand");
            set => SetValue(DefaultPathSys, "TestdatenVersand", value);
        }

        [SettingsPath(DefaultPathSys, "TestdatenVersandElster")]
        public static bool SysForceSendTestDataElster {
            get => GetBool(DefaultPathSys, "TestdatenVersandElster");
            set => SetValue(DefaultPathSys, "TestdatenVersandElster", value);
        }

        [SettingsPath(DefaultPathSys, "ExtraTestKennzeichen")]
        public static bool SysSendExtraTestMessage {
            get => GetBool(DefaultPathSys, "ExtraTestKennzeichen");
            set => SetValue(DefaultPathSys, "ExtraTestKennzeichen", value);
        }

        [SettingsPath(DefaultPathSys, "EvptMode") ]
        public static bool SysEvptMode {
            get => GetBool(DefaultPathSys, "EvptMode");
            set => SetValue(DefaultPathSys, "EvptMode", value);
        }

        [SettingsPath(DefaultPathOffice, "ResetWindowSettingsForReportsOnAppStart")]
        public static bool OfficeResetWindowSettingsForReportsOnAppStart {
            get => GetBool(DefaultPathOffice, "ResetWindowSettingsForReportsOnAppStart");
            set => SetValue(DefaultPathOffice, "ResetWindowSettingsForReportsOnAppStart", value);
        }

        [SettingsPath(DefaultPathOffice, "FehlendesItsgZertifikatIgnorieren")]
        public static bool OfficeIgnoreMissingItsgCertificate {
            get => GetBool(DefaultPathOffice, "FehlendesItsgZertifikatIgnorieren");
            set => SetValue(DefaultPathOffice, "FehlendesItsgZertifikatIgnorieren", value);
        }

        [SettingsPath(DefaultPathSys, "RueckmeldungenAnfordern")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysGetRueckmeldungenDefault))]
        public static bool SysGetRueckmeldungen {
            // The default follows the environment: true only in Production.
            get => GetBool(DefaultPathSys, "RueckmeldungenAnfordern", SysGetRueckmeldungenDefault)!.Value;
            set => SetValue(DefaultPathSys, "RueckmeldungenAnfordern", value, SysGetRueckmeldungenDefault);
        }

        public static bool SysGetRueckmeldungenDefault => SysEnvironment == OfficeEnvironment.Production;

        [SettingsPath(DefaultPathSys, "ElsterRueckmeldungenAnfordern")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysGetElsterRueckmeldungenDefault))]
        public static bool SysGetElsterRueckmeldungen {
            // Same Production-only default as SysGetRueckmeldungen.
            get => GetBool(DefaultPathSys, "ElsterRueckmeldungenAnfordern", SysGetElsterRueckmeldungenDefault)!.Value;
            set => SetValue(DefaultPathSys, "ElsterRueckmeldungenAnfordern", value, SysGetElsterRueckmeldungenDefault);
        }

        public static bool SysGetElsterRueckmeldungenDefault => SysEnvironment == OfficeEnvironment.Production;

        [SettingsPath(DefaultPathSys, "ELSTAMAbrufen")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysGetELSTAMDefault))]
        public static bool SysGetELSTAM {
            // Same Production-only default as SysGetRueckmeldungen.
            get => GetBool(DefaultPathSys, "ELSTAMAbrufen", SysGetELSTAMDefault)!.Value;
            set => SetValue(DefaultPathSys, "ELSTAMAbrufen", value, SysGetELSTAMDefault);
        }

        public static bool SysGetELSTAMDefault => SysEnvironment == OfficeEnvironment.Production;

        [SettingsPath(DefaultPathSys, "AlleELSTAMAbrufen")]
        [Obsolete("Wird nicht mehr beachtet, stattdessen für alle ELSTER-Verfahren unter SysGetAllElster")]
        public static bool SysGetAllELSTAM {
            get => GetBool(DefaultPathSys, "AlleELSTAMAbrufen");
            set => SetValue(DefaultPathSys, "AlleELSTAMAbrufen", value);
        }

        [SettingsPath(DefaultPathSys, "AlleElsterAbrufen")]
        public static bool SysGetAllElster {
            get => GetBool(DefaultPathSys, "AlleElsterAbrufen");
            set => SetValue(DefaultPathSys, "AlleElsterAbrufen", value);
        }


        [SettingsPath(DefaultPathSys, "GetElsterTestData")]
        public static bool SysGetElsterTestData {
            get => GetBool(DefaultPathSys, "GetElsterTestData");
            set => SetValue(DefaultPathSys, "GetElsterTestData", value);
        }

        [SettingsPath(DefaultPathSys, "RemoteTerminIndex")]
        public static int SysRemoteAppointmentIndex {
            get => GetInt(DefaultPathSys, "RemoteTerminIndex");
            set => SetValue(DefaultPathSys, "RemoteTerminIndex", value);
        }

        [SettingsPath(DefaultPathSys, "FirstStart")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysIsFirstStart {
            get => GetBool(DefaultPathSys, "FirstStart", true)!.Value;
            set => SetValue(DefaultPathSys, "FirstStart", value, true);
        }

        [SettingsPath(DefaultPathSys, "LogdateiNummer")]
        [SettingsProperty(DefaultValue = "00")]
        public static string SysLogFileNumber {
            // Stored as text with the default "00".
            get => GetString(DefaultPathSys, "LogdateiNummer", "00");
            set => SetValue(DefaultPathSys, "LogdateiNummer", value, "00");
        }

        /// <summary>
        /// Pfad zu der Programmweiten Logdatei
        /// </summary>
        [SettingsPath(DefaultPathSys, "Logdatei")]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysLogPathDefault))]
        public static string SysLogPath {
            // Log folder, created on every read; it defaults to a Log folder under the current
            // config directory. UpdateConfigDirPaths clears the stored value so the default
            // follows a moved config directory.
            get {
                var result = GetString(DefaultPathSys, "Logdatei", SysLogPathDefault);
                DOffice.EnsurePathExists(result);
                return DFile.AddDirSeparator(result);
            }
            set => SetValue(DefaultPathSys, "Logdatei", value, SysLogPathDefault);
        }

        public static string SysLogPathDefault => DFile.AddDirSeparator(Path.Combine(SysConfigDir, "Log"));

        [SettingsPath(DefaultPathSys, "EnterTaste")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysMultilineCapturesEnter {
            get => GetBool(DefaultPathSys, "EnterTaste", true)!.Value;
            set => SetValue(DefaultPathSys, "EnterTaste", value, true);
        }

        [SettingsPath(DefaultPathOffice, "BSD")]
        public static bool OfficeShowContributionRateInfo {
            get => GetBool(DefaultPathOffice, "BSD");
            set => SetValue(DefaultPathOffice, "BSD", value);
        }

        [SettingsPath(DefaultPathOffice, "BsdDatei")]
        [SettingsProperty(DefaultValuePropertyName = nameof(OfficeContributionRateDirectoryDefault))]
        public static string OfficeContributionRateDirectory {
            // Defaults to Beitragssatzdatei under the expanded database directory, and is also
            // cleared by UpdateConfigDirPaths.
            get => DFile.AddDirSeparator(GetString(DefaultPathOffice, "BsdDatei", OfficeContributionRateDirectoryDefault));
            set => SetValue(DefaultPathOffice, "BsdDatei", value, OfficeContributionRateDirectoryDefault);
        }

        public static string OfficeContributionRateDirectoryDefault => DFile.AddDirSeparator(Path.Combine(SysDbDir!, "Beitragssatzdatei"));

        [SettingsPath(DefaultPathOffice, "BSDMeldung")]
        public static bool OfficeContributionRateHideSaleDialog {
            get => GetBool(DefaultPathOffice, "BSDMeldung");
            set => SetValue(DefaultPathOffice, "BSDMeldung", value);
        }

        [SettingsPath(DefaultPathOffice, "BSDAktualisierenMeldung")]
        public static bool OfficeContributionRateShowUpdateMessage {
            get => GetBool(DefaultPathOffice, "BSDAktualisierenMeldung");
            set => SetValue(DefaultPathOffice, "BSDAktualisierenMeldung", value);
        }

        [SettingsPath(DefaultPathOffice, "ArbeitszeitenUVMeldung", IsUser = true)]
        public static bool OfficeContributionRateShowUVMessage {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "ArbeitszeitenUVMeldung");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "ArbeitszeitenUVMeldung", value);
        }

        [SettingsPath(DefaultPathOffice, "MitarbeiterIdx", IsUser = true)]
        public static int OfficeSelectedEmployee {
            get => GetInt(LegacySettings.User, DefaultPathOffice, "MitarbeiterIdx");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "MitarbeiterIdx", value);
        }

        [SettingsPath(DefaultPathOffice, "ZeitmodulMeldung")]
        public static bool OfficeTimeModuleHideSaleDialog {
            get => GetBool(DefaultPathOffice, "ZeitmodulMeldung");
            set => SetValue(DefaultPathOffice, "ZeitmodulMeldung", value);
        }

        [SettingsPath(DefaultPathOffice, "ZeiterfassungNext")]
        public static bool OfficeTimeModuleNext {
            get => GetBool(DefaultPathOffice, "ZeiterfassungNext");
            set => SetValue(DefaultPathOffice, "ZeiterfassungNext", value);
        }

        [SettingsPath(DefaultPathOluemp, "GkvKomServerFreischalten")]
        [SettingsProperty(DefaultValue = true)]
        public static bool OluempActivateGkvKomServer {
            // Defaults to true; writing true removes the entry.
            get => GetBool(DefaultPathOluemp, "GkvKomServerFreischalten", true)!.Value;
            set => SetValue(DefaultPathOluemp, "GkvKomServerFreischalten", value, true);
        }

        [SettingsPath(DefaultPathOluemp, "UseHttpInsteadOfHttps")]
        [Obsolete]
        public static bool OluempUseHttpInsteadOfHttps {
            get => GetBool(DefaultPathOluemp, "UseHttpInsteadOfHttps");
            set => SetValue(DefaultPathOluemp, "UseHttpInsteadOfHttps", value);
        }

        [SettingsPath(DefaultPathOluemp, "SkipCertificateValidation")]
        [Obsolete("Use OluempCertificateValidationMode instead")]
        public static bool OluempSkipCertificateValidation {
            get { return GetBool(DefaultPathOluemp, "SkipCertificateValidation"); }
            set { SetValue(DefaultPathOluemp, "SkipCertificateValidation", value); }
        }

        [SettingsPath(DefaultPathOluemp, "CertificateValidationMode")]
        [SettingsProperty(DefaultValuePropertyName = nameof(OluempCertificateValidationModeDefault))]
        public static CertificateValidationMode OluempCertificateValidationMode {
            // An absent or unparsable mode falls back to the value derived from the obsolete
            // flags.
            get => GetEnum<CertificateValidationMode>(DefaultPathOluemp, "CertificateValidationMode", OluempCertificateValidationModeDefault);
            set => SetValue(DefaultPathOluemp, "CertificateValidationMode", value, OluempCertificateValidationModeDefault);
        }

        /// <summary>
        /// Derived from the two obsolete flags in priority order: skipping validation wins over
        /// asking for exceptions, and with neither flag set, errors fail.
        /// </summary>
        public static CertificateValidationMode OluempCertificateValidationModeDefault {
            get {
#pragma warning disable CS0618 // Typ- oder Memberwert ist veraltet
                if (OluempSkipCertificateValidation) {
                    return CertificateValidationMode.SkipAllChecks;
                } else if (SysCertAskForException) {
                    return CertificateValidationMode.AskForExceptions;
                } else {
                    return CertificateValidationMode.FailOnErrors;
                }
#pragma warning restore CS0618 // Typ- oder Memberwert ist veraltet
            }
        }

        [SettingsPath(DefaultPathOluemp, "UseLegacyCertificates")]
        public static bool OluempUseLegacyCertificates {
            get => GetBool(DefaultPathOluemp, "UseLegacyCertificates");
            set => SetValue(DefaultPathOluemp, "UseLegacyCertificates", value);
        }

        [SettingsPath(DefaultPathOluemp, nameof(OluempDebugDontDeleteTempfiles))]
        public static bool OluempDebugDontDeleteTempfiles {
            get => GetBool(DefaultPathOluemp, nameof(OluempDebugDontDeleteTempfiles));
            set => SetValue(DefaultPathOluemp, nameof(OluempDebugDontDeleteTempfiles), value);
        }

        [SettingsPath(DefaultPathOluemp, nameof(OluempQueryExperimentalProcedures))]
        public static bool OluempQueryExperimentalProcedures {
            get => GetBool(DefaultPathOluemp, nameof(OluempQueryExperimentalProcedures));
            set => SetValue(DefaultPathOluemp, nameof(OluempQueryExperimentalProcedures), value);
        }

        /// <summary>
        /// Handles the old config accessible at LegacySettings.Global with path /app/oluemp and key installdir AND the current value accessible at LegacySettings.Global with path App/Oluemp and key InstallDir
        /// </summary>
        [SettingsPath(DefaultPathOluemp, "InstallDir")]
        [SettingsProperty(DefaultValuePropertyName = nameof(DefaultOluempDir))]
        public static string OluempDir {
            // Goes through the App helpers, with the probed DefaultOluempDir as fallback; the
            // getter adds a trailing separator.
            get => DFile.AddDirSeparator(GetAppString("Oluemp", "InstallDir", DefaultOluempDir));
            set => SetAppValue("Oluemp", "InstallDir", (object?)value, DefaultOluempDir);
        }

        [SettingsPath(DefaultPathSys, "UpdateTime", IsUser=true)]
        [SettingsProperty(DefaultValue = 0)]
        public static int SysUpdateTime {
            // User-level integer, 0 when absent.
            get => GetInt(LegacySettings.User, DefaultPathSys, "UpdateTime", 0)!.Value;
            set => SetValue(LegacySettings.User, DefaultPathSys, "UpdateTime", value);
        }

        [SettingsPath(DefaultPathSys, "InfoserviceId", IsUser=true)]
        [SettingsProperty(DefaultValue = 0)]
        public static int SysInfoserviceID {
            get => GetInt(LegacySettings.User, DefaultPathSys, "InfoserviceId", 0)!.Value;
            set => SetValue(LegacySettings.User, DefaultPathSys, "InfoserviceId", value);
        }

        [SettingsPath(DefaultPathSys, "UserStatsIndex", IsUser=true)]
        [SettingsProperty(DefaultValue = 0)]
        public static int SysUserStats {
            get => GetInt(LegacySettings.User, DefaultPathSys, "UserStatsIndex", 0)!.Value;
            set => SetValue(LegacySettings.User, DefaultPathSys, "UserStatsIndex", value);
        }

        [SettingsPath(DefaultPathSys, "AlwaysCreateClientMdb", IsUser=true)]
        [SettingsProperty(DefaultValuePropertyName = nameof(SysDaoFuckYouHard))]
        public static bool SysDaoFuckYou {
            // Reads true when either this user flag or the AlwaysCreateClientMdbReallyNow flag is
            // set; the setter writes only this flag.
            get => GetBool(LegacySettings.User, DefaultPathSys, "AlwaysCreateClientMdb") || SysDaoFuckYouHard;
            set => SetValue(LegacySettings.User, DefaultPathSys, "AlwaysCreateClientMdb", value);
        }

        [SettingsPath(DefaultPathSys, "AlwaysCreateClientMdbReallyNow", IsUser=true)]
        public static bool SysDaoFuckYouHard {
            get => GetBool(LegacySettings.User, DefaultPathSys, "AlwaysCreateClientMdbReallyNow");
            set => SetValue(LegacySettings.User, DefaultPathSys, "AlwaysCreateClientMdbReallyNow", value);
        }

        [SettingsPath(DefaultPathSys, "ComputerId") ]
        public static Guid SysComputerId {
            get {
                // On the first read with nothing stored, creates and stores a new random id, so
                // later reads return the same id; reading can therefore write to the global
                // database.
                var result = GetGuid(DefaultPathSys, "ComputerId");
                if (result == Guid.Empty) { SysComputerId = result = Guid.NewGuid(); }
                return result;
            }
            set => SetValue(DefaultPathSys, "ComputerId", value);
        }

        [SettingsPath(DefaultPathSys, "UserId", IsUser=true)]
        public static Guid SysUserId {
            get {
                // Same lazy creation as SysComputerId, but per user in the user database.
                var result = GetGuid(LegacySettings.User, DefaultPathSys, "UserId");
                if (result == Guid.Empty) { SysUserId = result = Guid.NewGuid(); }
                return result;
            }
            set => SetValue(LegacySettings.User, DefaultPathSys, "UserId", value);
        }

        [SettingsPath(DefaultPathSys, "DemoDbInstalled" )]
        public static bool SysDemoDbInstalled {
            get => GetBool(DefaultPathSys, "DemoDbInstalled");
            set => SetValue(DefaultPathSys, "DemoDbInstalled", value);
        }

        [SettingsPath(DefaultPathSys, "UseSettingsCache")]
        public static bool SysUseSettingsCache {
            get => GetBool(DefaultPathSys, "UseSettingsCache");
            set => SetValue(DefaultPathSys, "UseSettingsCache", value);
        }

        [SettingsPath(DefaultPathOffice, "UseItsgKomServer")]
        [SettingsProperty(DefaultValue = true)]
        public static bool OfficeUseItsgKomServer {
            // Defaults to true; writing true removes the entry.
            get => GetBool(DefaultPathOffice, "UseItsgKomServer", true)!.Value;
            set => SetValue(DefaultPathOffice, "UseItsgKomServer", value, true);
        }

        [SettingsPath(DefaultPathOluemp, "Endpoint")]
        [Obsolete]
        public static string? OluempEndpoint { get => null; set { } }


        [SettingsPath(DefaultPathOffice, "RenewEndpointCertsAutomatic")]
        [SettingsProperty(DefaultValue = true)]
        public static bool SysRenewEndpointCertsAutomatic {
            // Defaults to true; writing true removes the entry.
            get => GetBool(DefaultPathOffice, "RenewEndpointCertsAutomatic", true)!.Value;
            set => SetValue(DefaultPathOffice, "RenewEndpointCertsAutomatic", value, true);
        }

        [SettingsPath(DefaultPathOffice, "PrinterName", IsUser=true)]
        public static string? OfficePrinterName {
            get => GetString(LegacySettings.User, DefaultPathOffice, "PrinterName");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "PrinterName", value);
        }

        [SettingsPath(DefaultPathOffice, "PrinterConfiguration", IsUser=true)]
        // not backed by ISettingsDatabase, but by own setting formatters and parsers, so we call these methods manually
        public static PrinterSettings? OfficePrinterConfiguration {
            get {
                var value = GetString(LegacySettings.User, DefaultPathOffice, "PrinterConfiguration");
                // The stored string is converted to UTF-8 bytes for the parser; an empty or absent
                // value yields null.
                return string.IsNullOrEmpty(value) ? null : (PrinterSettings)_printerSettingsParser.Parse(Encoding.UTF8.GetBytes(value), typeof(PrinterSettings), true);
            }
            set {
                // The formatter writes into memory. An empty result is stored as null, which
                // removes the entry; otherwise the bytes are stored as a UTF-8 string.
                using var stream = new MemoryStream();
                _printerSettingsFormatter.Write(stream, value);
                var str = stream.Length == 0L ? null : Encoding.UTF8.GetString(stream.ToArray());
                SetValue(LegacySettings.User, DefaultPathOffice, "PrinterConfiguration", str);
            }
        }

        [SettingsPath(DefaultPathOffice, "PrinterConfigurationEnable", IsUser=true)]
        [SettingsProperty(DefaultValue = true)]
        public static bool OfficePrinterConfigurationEnable {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "PrinterConfigurationEnable", true)!.Value;
            set => SetValue(LegacySettings.User, DefaultPathOffice, "PrinterConfigurationEnable", value, true);
        }

        [SettingsPath(DefaultPathOffice, "AllowBackgroundCommunication")]
        [SettingsProperty(DefaultValuePropertyName = nameof(OfficeAllowBackgroundCommunicationDefault))]
        public static bool OfficeAllowBackgroundCommunication {
            // The default follows the environment: true only in Production.
            get => GetBool(DefaultPathOffice, "AllowBackgroundCommunication", OfficeAllowBackgroundCommunicationDefault)!.Value;
            set => SetValue(DefaultPathOffice, "AllowBackgroundCommunication", value, OfficeAllowBackgroundCommunicationDefault);
        }

        public static bool OfficeAllowBackgroundCommunicationDefault => SysEnvironment == OfficeEnvironment.Production;

        [SettingsPath(DefaultPathOffice, "AllowAcknowledgeWhileDebugging")]
        public static bool OfficeAllowAcknowledgeWhileDebugging {
            get => GetBool(DefaultPathOffice, "AllowAcknowledgeWhileDebugging");
            set => SetValue(DefaultPathOffice, "AllowAcknowledgeWhileDebugging", value);
        }

        [SettingsPath(DefaultPathOluemp, "LogExtraTransmissions")]
        public static bool OluempLogExtraTransmissions {
            get => GetBool(DefaultPathOluemp, "LogExtraTransmissions");
            set => SetValue(DefaultPathOluemp, "LogExtraTransmissions", value);
        }

        [SettingsPath(DefaultPathSys, "UseFullScreen", IsUser=true)]
        public static bool SysUseFullScreen {
            get => GetBool(LegacySettings.User, DefaultPathSys, "UseFullScreen");
            set => SetValue(LegacySettings.User, DefaultPathSys, "UseFullScreen", value);
        }

        [SettingsPath(DefaultPathSys, "WorkspaceWidth", IsUser=true)]
        public static int? SysWorkspaceWidth {
            // Nullable: absent reads as null rather than 0, and writing null removes the entry.
            get => GetInt(LegacySettings.User, DefaultPathSys, "WorkspaceWidth", null);
            set => SetValue(LegacySettings.User, DefaultPathSys, "WorkspaceWidth", value);
        }

        [SettingsPath(DefaultPathSys, "WorkspaceHeight", IsUser=true)]
        public static int? SysWorkspaceHeight {
            get => GetInt(LegacySettings.User, DefaultPathSys, "WorkspaceHeight", null);
            set => SetValue(LegacySettings.User, DefaultPathSys, "WorkspaceHeight", value);
        }

        [SettingsPath(DefaultPathOffice, "AgbVersion")]
        public static Version? OfficeAcceptedAgb {
            get {
                var value = GetString(DefaultPathOffice, "AgbVersion");
                // Version.Parse throws on text that is not a version such as 1.2 or 1.2.3.4.
                return string.IsNullOrEmpty(value) ? null : Version.Parse(value);
            }
            // Stored as the version's text, and null removes the entry.
            set => SetValue(DefaultPathOffice, "AgbVersion", value?.ToString());
        }

        [SettingsPath(DefaultPathOffice, "PrivacyPolicyVersion")]
        public static Version? OfficeAcceptedPrivacyPolicy {
            get {
                var value = GetString(DefaultPathOffice, "PrivacyPolicyVersion");
                // Same parsing and storage rules as OfficeAcceptedAgb.
                return string.IsNullOrEmpty(value) ? null : Version.Parse(value);
            }
            set => SetValue(DefaultPathOffice, "PrivacyPolicyVersion", value?.ToString());
        }

        /// <summary>
        /// Bei Problemen mit dem Aktualisieren der CRL kann diese Option gesetzt werden um die bisher geltenden CRL zu verwenden. Vor dem Produktiveinsatz sollte diese wieder auf <see langword="false" /> gesetzt werden.
        /// </summary>
        [SettingsPath(DefaultPathOffice, "DisableTlsCrl")]
        public static bool OfficeDisableTlsCrl {
            get => GetBool(DefaultPathOffice, "DisableTlsCrl");
            set => SetValue(DefaultPathOffice, "DisableTlsCrl", value);
        }

        /// <summary>
        /// Hash der Datenschutzmitteilung und der Nutzungsbedingungen
        /// </summary>
        [SettingsPath(DefaultPathOffice, "AcceptedPrivacyAndTermsHash", IsUser = true)]
        public static Guid OfficeAcceptedPrivacyAndTermsHash {
            // Absent reads as Guid.Empty; writing Guid.Empty removes the entry.
            get => GetGuid(LegacySettings.User, DefaultPathOffice, "AcceptedPrivacyAndTermsHash");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "AcceptedPrivacyAndTermsHash", value);
        }

        /// <summary>
        /// Patchlevel der Datenschutzmitteilung und der Nutzungsbedingungen
        /// </summary>
        [SettingsPath(DefaultPathOffice, "PrivacyAndTermsUserPatch", IsUser = true)]
        [SettingsProperty(DefaultValue = "")]
        public static string OfficePrivacyAndTermsUserPatch {
            // An absent entry reads as an empty string.
            get => GetString(LegacySettings.User, DefaultPathOffice, "PrivacyAndTermsUserPatchLevel") ?? string.Empty;
            set => SetValue(LegacySettings.User, DefaultPathOffice, "PrivacyAndTermsUserPatchLevel", value);
        }

        [SettingsPath(DefaultPathOffice, "KernpruefungTerminationMode", IsUser = true)]
        [SettingsProperty(DefaultValue = -1)]
        public static int OfficeKernpruefungTerminationMode {
            // The default of -1 applies when absent; storing -1 removes the entry.
            get => GetInt(LegacySettings.User, DefaultPathOffice, "KernpruefungTerminationMode", -1)!.Value;
            set => SetValue(LegacySettings.User, DefaultPathOffice, "KernpruefungTerminationMode", value, -1);
        }

        [SettingsPath(DefaultPathOffice, "KernpruefungLogToDisk", IsUser = true)]
        public static bool OfficeKernpruefungWriteToDisk {
            get => GetBool(LegacySettings.User, DefaultPathOffice, "KernpruefungLogToDisk");
            set => SetValue(LegacySettings.User, DefaultPathOffice, "KernpruefungLogToDisk", value);
        }

        #region Features

        #region EAU

        [SettingsPath("Eau", "Enabled")]
        public static bool EnableFeatureEau {
            // Feature flags live under their own top-level paths instead of the DefaultPath roots.
            get => GetBool("Eau", "Enabled");
            set => SetValue("Eau", "Enabled", value);
        }

        #endregion

        #region LohnPortal

        [SettingsPath("LohnPortal", "Enabled")]
        public static bool EnableFeatureLohnPortal {
            get => GetBool("LohnPortal", "Enabled");
            set => SetValue("LohnPortal", "Enabled", value);
        }

        [SettingsPath("LohnPortal", "BaseUrl")]
        [SettingsProperty(DefaultValuePropertyName = nameof(LohnPortalBaseUrlDefault))]
        public static string LohnPortalBaseUrl {
            // Returns the stored address or the built-in one; writing the built-in address removes
            // the entry.
            get => GetString("LohnPortal", "BaseUrl", LohnPortalBaseUrlDefault);
            set => SetValue("LohnPortal", "BaseUrl", value, LohnPortalBaseUrlDefault);
        }

        public static string LohnPortalBaseUrlDefault => "https://personalportal.example/";

        [SettingsPath("LohnPortal", "AutomaticClientTokenUpdate")]
        [SettingsProperty(DefaultValue = true)]
        public static bool AutomaticLohnPortalClientTokenUpdate {
            // Defaults to true; writing true removes the entry.
            get => GetBool("LohnPortal", "AutomaticClientTokenUpdate", true)!.Value;
            set => SetValue("LohnPortal", "AutomaticClientTokenUpdate", value, true);
        }
        #endregion

        #endregion


        [SettingsPath(DefaultPathSys, "OfficeEnvironment")]
        public static OfficeEnvironment? SysEnvironmentOverride {
            // Null when absent or unparsable, and it is the first step of SysEnvironment; writing
            // null removes the override.
            get => GetEnum<OfficeEnvironment>(DefaultPathSys, "OfficeEnvironment");
            set => SetValue(DefaultPathSys, "OfficeEnvironment", value, null);
        }

        [SettingsPath(DefaultPathSys, "CheckPasswordOverride")]
        public static bool? SysCheckPasswordOverride {
            // Tri-state: null when absent, so callers can tell an unset override from false.
            get => GetBool(DefaultPathSys, "CheckPasswordOverride", null);
            set => SetValue(DefaultPathSys, "CheckPasswordOverride", value, null);
        }

        [SettingsPath(DefaultPathDb, "DbPwdOld")]
        private static IReadOnlyCollection<string> SysDbPwdOld {
            // History used by RememberOldPassword, stored encrypted as a string array. An absent
            // entry reads as empty, and assigning null stores an empty array.
            get => GetValue<string[]>(LegacySettings.Global, DefaultPathDb, "DbPwdOld") ?? Array.Empty<string>();
            set => SetEncryptedValue(LegacySettings.Global, DefaultPathDb, "DbPwdOld", value ?? Array.Empty<string>());
        }
        #endregion
        #endregion
    }
}
