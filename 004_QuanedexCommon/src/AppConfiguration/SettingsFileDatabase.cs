/*
 * Keeps settings as a JSON list of entries in one file, cached in a dictionary keyed by the
 * lower-cased full path of each entry. Every public member takes _lock and calls Load, which
 * rereads the file only when its last write time differs from the one last seen; this picks up
 * writes by other processes. Set and Delete change the dictionary and then rewrite the whole file
 * through a temporary copy. Each reload and each save raises Version. Scalar and enum values carry
 * a type name. Encrypted values become Base64 text of an IV, the AES ciphertext and an HMAC-SHA256
 * tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quanedex.AppConfiguration
{
    /// <summary>
    /// A settings store kept in the file settings.json of one folder. Values keep their type;
    /// encrypted entries are written with AES and an HMAC under the key in settings.key beside the
    /// store, which is created on the first encrypted entry.
    /// </summary>
    public sealed class SettingsFileDatabase : ISettingsDatabase
    {
        public const string StoreFileName = "settings.json";
        public const string KeyFileName = "settings.key";

        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first Load. After that it caches the entries by id and is valid for the
        /// write time held in _loadedWriteTime.
        /// </summary>
        private Dictionary<string, Entry>? _entries;
        private DateTime _loadedWriteTime;
        /// <summary>
        /// SettingsDatabaseConfigurationProvider compares this value to decide whether to rebuild
        /// its data.
        /// </summary>
        private int _version;

        public SettingsFileDatabase(string directory)
        {
            DirectoryName = Path.GetFullPath(directory);
            FileName = Path.Combine(DirectoryName, StoreFileName);
        }

        public string DirectoryName { get; }

        public string FileName { get; }

        /// <summary>
        /// Counts the changes, including those read from the file after another process wrote it.
        /// </summary>
        public int Version
        {
            get
            {
                lock (_lock)
                {
                    Load();
                    return _version;
                }
            }
        }

        public Setting? Get(string path, string key)
        {
            lock (_lock)
            {
                return Load().TryGetValue(GetId(path, key), out var entry) ? Decode(entry) : null;
            }
        }

        public IReadOnlyList<Setting> GetAll()
        {
            lock (_lock)
            {
                // Decode gives null for an entry it cannot decrypt, and such entries are left out.
                return Load().Values.Select(Decode).Where(x => x != null).ToList()!;
            }
        }

        public void Set(Setting setting)
        {
            // A null value deletes the entry, so no entry ever holds null.
            if (setting.Value is null)
            {
                Delete(setting.Path, setting.Key);
                return;
            }
            lock (_lock)
            {
                // Ids are lower-cased, so "App/X" and "app/x" name the same entry. A later Set
                // replaces the entry and keeps the new casing of its path.
                Load()[GetId(setting.Path, setting.Key)] = Encode(setting);
                Save();
            }
        }

        public void Delete(string path, string key)
        {
            lock (_lock)
            {
                if (Load().Remove(GetId(path, key)))
                    Save();
            }
        }

        public bool TryGetFileName(out string fileName)
        {
            fileName = FileName;
            return File.Exists(FileName);
        }

        /// <summary>
        /// For example, "/App/Oluemp" and "InstallDir" give "app/oluemp/installdir".
        /// </summary>
        private static string GetId(string path, string key) => SettingsUtilities.GetFullPath(path, key).ToLowerInvariant();

        private Dictionary<string, Entry> Load()
        {
            // A missing file counts as DateTime.MinValue and loads as an empty store.
            var writeTime = File.Exists(FileName) ? File.GetLastWriteTimeUtc(FileName) : DateTime.MinValue;
            if (_entries != null && writeTime == _loadedWriteTime)
                return _entries;
            var entries = writeTime == DateTime.MinValue
                ? new List<Entry>()
                : JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FileName, Encoding.UTF8)) ?? new List<Entry>();
            _entries = new Dictionary<string, Entry>();
            foreach (var entry in entries)
                _entries[GetId(entry.Path, entry.Key)] = entry;
            _loadedWriteTime = writeTime;
            _version++;
            return _entries;
        }

        private void Save()
        {
            Directory.CreateDirectory(DirectoryName);
            var temp = FileName + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_entries!.Values.ToList(), new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            // The temporary file is written completely before it replaces settings.json.
            File.Copy(temp, FileName, true);
            File.Delete(temp);
            // The write time is taken after saving, so the next Load does not reread the file this
            // process has just written.
            _loadedWriteTime = File.GetLastWriteTimeUtc(FileName);
            _version++;
        }

        private Entry Encode(Setting setting)
        {
            var type = setting.Value!.GetType();
            var value = JsonSerializer.SerializeToElement(setting.Value, type, SettingsUtilities.JsonSerializerOptions);
            // The value's JSON text is encrypted and stored as a Base64 JSON string. The Type
            // field still tells Decode what to build from the decrypted JSON.
            if (setting.IsEncrypted)
                value = JsonSerializer.SerializeToElement(Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value.GetRawText()))));
            return new Entry
            {
                Path = setting.Path,
                Key = setting.Key,
                Type = GetTypeName(type),
                Value = value,
                Encrypted = setting.IsEncrypted,
            };
        }

        private Setting? Decode(Entry entry)
        {
            var value = entry.Value;
            if (entry.Encrypted)
            {
                var plain = Unprotect(Convert.FromBase64String(value.GetString() ?? string.Empty));
                // An entry encrypted under another key cannot be read and counts as missing.
                if (plain == null)
                    return null;
                using var document = JsonDocument.Parse(plain);
                value = document.RootElement.Clone();
            }
            // When the type name is missing or cannot be resolved, the value is handed back as a
            // JsonElement.
            var type = entry.Type == null ? null : System.Type.GetType(entry.Type, false);
            var result = type == null ? (object)value : JsonSerializer.Deserialize(value, type, SettingsUtilities.JsonSerializerOptions);
            return new Setting(entry.Path, entry.Key, result, entry.Encrypted);
        }

        /// <summary>
        /// Scalar types keep their name; collections and other objects are kept as JSON.
        /// </summary>
        private static string? GetTypeName(Type type)
        {
            // Enums get their assembly name, so Type.GetType can find them in that assembly.
            if (type.IsEnum)
                return $"{type.FullName}, {type.Assembly.GetName().Name}";
            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan))
                return type.FullName;
            // Without a type name, Decode returns the value as a JsonElement.
            return null;
        }

        /// <summary>
        /// The 64-byte key holds the AES key in its first 32 bytes and the HMAC key in its last 32.
        /// When create is false and the file is missing, an empty key is returned.
        /// </summary>
        private byte[] GetKey(bool create)
        {
            var keyFile = Path.Combine(DirectoryName, KeyFileName);
            if (File.Exists(keyFile))
                return File.ReadAllBytes(keyFile);
            if (!create)
                return Array.Empty<byte>();
            var key = new byte[64];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(key);
            Directory.CreateDirectory(DirectoryName);
            File.WriteAllBytes(keyFile, key);
            return key;
        }

        private byte[] Protect(byte[] data)
        {
            var key = GetKey(true);
            using var aes = Aes.Create();
            aes.Key = key.Take(32).ToArray();
            aes.GenerateIV();
            using var encryptor = aes.CreateEncryptor();
            // The stored bytes are the 16-byte IV, then the ciphertext, then a 32-byte tag
            // computed over the IV and the ciphertext.
            var cipher = aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
            using var hmac = new HMACSHA256(key.Skip(32).ToArray());
            return cipher.Concat(hmac.ComputeHash(cipher)).ToArray();
        }

        private byte[]? Unprotect(byte[] data)
        {
            var key = GetKey(false);
            // 48 bytes is the least possible: a 16-byte IV plus a 32-byte tag. A key of any length
            // other than 64 yields null.
            if (key.Length != 64 || data.Length < 48)
                return null;
            var cipher = data.Take(data.Length - 32).ToArray();
            using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
            {
                // The tag is checked before decrypting. A mismatch, as with an entry written under
                // another key, yields null.
                if (!hmac.ComputeHash(cipher).SequenceEqual(data.Skip(data.Length - 32)))
                    return null;
            }
            using var aes = Aes.Create();
            aes.Key = key.Take(32).ToArray();
            aes.IV = cipher.Take(16).ToArray();
            using var decryptor = aes.CreateDecryptor();
            // Decryption starts at offset 16, just after the IV.
            return decryptor.TransformFinalBlock(cipher, 16, cipher.Length - 16);
        }

        /// <summary>
        /// One item of settings.json. A null Type means the value stays as JSON.
        /// </summary>
        private sealed class Entry
        {
            public string Path { get; set; } = string.Empty;
            public string Key { get; set; } = string.Empty;
            public string? Type { get; set; }
            public JsonElement Value { get; set; }
            public bool Encrypted { get; set; }
        }
    }
}
