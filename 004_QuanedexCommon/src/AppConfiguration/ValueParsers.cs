/*
 * Reads stored bytes back into a setting value, as the counterpart of the formatters.
 * PrinterSettings types go through StoredPrinterSettings, and all other types are deserialized as
 * JSON with enum names. When throwOnError is false, any exception gives null instead.
 */
using System;
using System.Drawing.Printing;
using System.Text.Json;

namespace Quanedex.AppConfiguration.ValueParsers
{
    /// <summary>
    /// Reads a setting value of a type that the stores do not keep themselves from its stored bytes.
    /// </summary>
    public interface ISettingValueParser
    {
        object? Parse(byte[] data, Type type, bool throwOnError);
    }

    public static class ValueParserProvider
    {
        public static ISettingValueParser GetDefault(Type type)
        {
            return typeof(PrinterSettings).IsAssignableFrom(type) ? new PrinterSettingsValueParser() : new JsonValueParser();
        }
    }

    internal class JsonValueParser : ISettingValueParser
    {
        public object? Parse(byte[] data, Type type, bool throwOnError)
        {
            try
            {
                // Empty or malformed data throws here; the exception is caught unless throwOnError
                // is set.
                return JsonSerializer.Deserialize(data, type, SettingsUtilities.JsonSerializerOptions);
            }
            catch (Exception) when (!throwOnError)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Reads the printer, copies, collation, duplex and page range written by
    /// ValueFormatters.PrinterSettingsValueFormatter.
    /// </summary>
    internal class PrinterSettingsValueParser : ISettingValueParser
    {
        public object? Parse(byte[] data, Type type, bool throwOnError)
        {
            try
            {
                // Fields missing from the JSON keep the defaults of StoredPrinterSettings, such as
                // one copy and Duplex.Default.
                var stored = JsonSerializer.Deserialize<StoredPrinterSettings>(data, SettingsUtilities.JsonSerializerOptions)!;
                var settings = new PrinterSettings();
                // An empty or missing name keeps the printer that a new PrinterSettings starts
                // with.
                if (!string.IsNullOrEmpty(stored.PrinterName))
                    settings.PrinterName = stored.PrinterName;
                settings.Copies = stored.Copies;
                settings.Collate = stored.Collate;
                settings.Duplex = stored.Duplex;
                settings.PrintRange = stored.PrintRange;
                settings.FromPage = stored.FromPage;
                settings.ToPage = stored.ToPage;
                return settings;
            }
            catch (Exception) when (!throwOnError)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The shape shared by the printer formatter and parser; the defaults below apply to fields
    /// absent from stored JSON.
    /// </summary>
    internal class StoredPrinterSettings
    {
        public string? PrinterName { get; set; }
        public short Copies { get; set; } = 1;
        public bool Collate { get; set; }
        public Duplex Duplex { get; set; } = Duplex.Default;
        public PrintRange PrintRange { get; set; }
        public int FromPage { get; set; }
        public int ToPage { get; set; }
    }
}
