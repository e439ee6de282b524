/*
 * Chooses how a setting value is written to a stream. PrinterSettings and derived types get a
 * formatter that writes a chosen set of fields as a StoredPrinterSettings object. Every other type
 * is written as JSON with enum names. ValueParserProvider makes the same choice by type, so a
 * value written here is read back by the matching parser.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Text.Json;
using Quanedex.AppConfiguration.ValueParsers;

namespace Quanedex.AppConfiguration.ValueFormatters
{
    /// <summary>
    /// Writes a setting value of a type that the stores do not keep themselves; nothing is written
    /// for null.
    /// </summary>
    public interface ISettingValueFormatter
    {
        void Write(Stream stream, object? value);
    }

    public static class ValueFormatterProvider
    {
        public static ISettingValueFormatter GetDefault(Type type)
        {
            return typeof(PrinterSettings).IsAssignableFrom(type) ? new PrinterSettingsValueFormatter() : new JsonValueFormatter();
        }
    }

    internal class JsonValueFormatter : ISettingValueFormatter
    {
        public void Write(Stream stream, object? value)
        {
            // A null value writes nothing, leaving the stream empty.
            if (value != null)
                JsonSerializer.Serialize(stream, value, value.GetType(), SettingsUtilities.JsonSerializerOptions);
        }
    }

    internal class PrinterSettingsValueFormatter : ISettingValueFormatter
    {
        public void Write(Stream stream, object? value)
        {
            // Any value that is not a PrinterSettings, null included, writes nothing.
            if (value is not PrinterSettings settings)
                return;
            // Only these seven fields are kept; no other printer detail is written.
            JsonSerializer.Serialize(stream, new StoredPrinterSettings
            {
                PrinterName = settings.PrinterName,
                Copies = settings.Copies,
                Collate = settings.Collate,
                Duplex = settings.Duplex,
                PrintRange = settings.PrintRange,
                FromPage = settings.FromPage,
                ToPage = settings.ToPage,
            }, SettingsUtilities.JsonSerializerOptions);
        }
    }
}
