/*
 * Reads a DEÜV message text line by line into typed record objects, driven by the record layouts
 * of an embedded XML mapping. For each non-blank line, Read picks the first layout whose literal
 * fields match. ReadGroup then fills an object of that layout's class field by field, using fixed
 * lengths, and appends any blocks that follow; Parse converts each field's text to the property
 * type. Each record goes into the file-order list and into the list property named by its layout,
 * and the DBBM block of a DSME record also goes into DBBM. The mapping is loaded once and shared
 * by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Deuev.Pocos;
using Deuev.Pocos.UV;
using Eve.MeldeDaten.Abtractions;
using NodaTime;
using NodaTime.Text;

namespace Eve.MeldeDaten
{
    /// <summary>
    /// A DEÜV message file read into its records. The records are read in the fixed-length layout
    /// of the mapping <see cref="Deuev.Mappings.Meldungen"/>; each list holds the records of one
    /// record type and version, <see cref="Datensaetze"/> all of them in file order.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Loaded on first use and then shared. Only the record elements of streams named
        /// super-message are kept, in document order, and that order decides which layout wins when
        /// several match a line.
        /// </summary>
        private static readonly Lazy<List<XElement>> RecordMappings = new Lazy<List<XElement>>(() =>
        {
            using (var stream = Deuev.Mappings.Meldungen.LoadMeldungen())
            {
                return XDocument.Load(stream).Root.Elements()
                    .Where(x => x.Name.LocalName == "stream" && (string)x.Attribute("name") == "super-message")
                    .SelectMany(x => x.Elements().Where(r => r.Name.LocalName == "record"))
                    .ToList();
            }
        });

        /// <summary>
        /// Every record in file order, whatever its type; the typed lists below hold the same
        /// objects.
        /// </summary>
        private readonly List<IDatensatz> _datensaetze = new List<IDatensatz>();

        public List<VOSZ> Vorlaufsaetze { get; } = new List<VOSZ>();
        public List<NCSZ> Nachlaufsaetze { get; } = new List<NCSZ>();
        public List<DSME02> DSMEV02 { get; } = new List<DSME02>();
        public List<DSME03> DSMEV03 { get; } = new List<DSME03>();
        public List<DSME04> DSMEV04 { get; } = new List<DSME04>();
        public List<DSME05> DSMEV05 { get; } = new List<DSME05>();
        public List<DSME06> DSMEV06 { get; } = new List<DSME06>();
        public List<DSME07> DSMEV07 { get; } = new List<DSME07>();
        public List<DSME08> DSMEV08 { get; } = new List<DSME08>();
        public List<DSME09> DSMEV09 { get; } = new List<DSME09>();
        public List<DSME10> DSMEV10 { get; } = new List<DSME10>();
        public List<DSRA01> DSRAV01 { get; } = new List<DSRA01>();
        public List<DSRA02> DSRAV02 { get; } = new List<DSRA02>();
        public List<DSKK01> DSKKV01 { get; } = new List<DSKK01>();
        public List<DSKK02> DSKKV02 { get; } = new List<DSKK02>();
        public List<DSKK03> DSKKV03 { get; } = new List<DSKK03>();
        public List<DSKK04> DSKKV04 { get; } = new List<DSKK04>();
        public List<DSVV01> DSVVV01 { get; } = new List<DSVV01>();
        public List<DEUEV_DSVV01> DEUEV_DSVVV01 { get; } = new List<DEUEV_DSVV01>();
        public List<DEUEV_DSVV02> DEUEV_DSVVV02 { get; } = new List<DEUEV_DSVV02>();
        public List<DSSD01> DSSD01 { get; } = new List<DSSD01>();
        public List<DSSD02> DSSD02 { get; } = new List<DSSD02>();
        public List<DSBD> DSBD { get; } = new List<DSBD>();
        public List<DSST> DSST { get; } = new List<DSST>();
        public List<DSKR> DSKR { get; } = new List<DSKR>();
        public List<DSUM> DSUM { get; } = new List<DSUM>();
        public List<DSGM> DSGM { get; } = new List<DSGM>();

        /// <summary>The DBBM blocks of all DSME records.</summary>
        public List<DBBM> DBBM { get; } = new List<DBBM>();

        public IEnumerable<IDatensatz> Datensaetze => _datensaetze;

        /// <summary>The text the message was read from.</summary>
        public string SourceData { get; private set; }

        public static Message Read(byte[] data)
        {
            return Read(EveConvert.GetStringFromByteArray(data));
        }

        public static Message Read(string data)
        {
            var message = new Message { SourceData = data };
            var lineNumber = 0;
            // Both CRLF and LF endings split lines. The counter also counts blank lines, so error
            // messages name the line's real position in the text, starting at 1.
            foreach (var line in data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                lineNumber++;
                if (line.Trim().Length == 0)
                    continue;

                // A line that no layout matches stops the whole read with a FormatException, whose
                // message shows at most the first four characters of the line.
                var mapping = RecordMappings.Value.FirstOrDefault(x => Matches(x, line))
                              ?? throw new FormatException($"Unbekannter Datensatz in Zeile {lineNumber}: {line.Substring(0, Math.Min(line.Length, 4))}");
                var position = 0;
                var record = (IDatensatz)ReadGroup(mapping, line, ref position);
                // Trailing spaces after the last field or block are padding; any other leftover
                // text is a block that no layout recognised.
                if (position < line.TrimEnd().Length)
                    throw new FormatException($"Unbekannter Datenbaustein in Zeile {lineNumber} an Position {position + 1}");

                message._datensaetze.Add(record);
                // The layout's name attribute must equal the name of one of this class's list
                // properties; the record is added to that list by reflection.
                var list = (IList)typeof(Message).GetProperty((string)mapping.Attribute("name")).GetValue(message);
                list.Add(record);
                if (record is DSME dsme && dsme.DBBM != null)
                    message.DBBM.Add(dsme.DBBM);
            }

            return message;
        }

        /// <summary>
        /// Only fields with a literal attribute are checked, but every field moves the position by
        /// its length, so a literal after a 4-character field is compared with the text from offset
        /// 4 onward. The compared text has trailing spaces removed, and text too short to hold a
        /// literal does not match.
        /// </summary>
        private static bool Matches(XElement group, string text, int start = 0)
        {
            var position = start;
            foreach (var field in group.Elements().Where(x => x.Name.LocalName == "field"))
            {
                var length = (int)field.Attribute("length");
                var literal = (string)field.Attribute("literal");
                if (literal != null && (position + length > text.Length || text.Substring(position, length).TrimEnd() != literal))
                    return false;
                position += length;
            }

            return true;
        }

        private static object ReadGroup(XElement group, string line, ref int position)
        {
            // The class is looked up in the assembly of Message and must exist, because GetType is
            // told to throw otherwise.
            var type = typeof(Message).Assembly.GetType((string)group.Attribute("class"), true);
            var bean = Activator.CreateInstance(type);
            var segments = new List<XElement>();
            foreach (var element in group.Elements())
            {
                if (element.Name.LocalName == "segment")
                {
                    segments.Add(element);
                    continue;
                }

                var length = (int)element.Attribute("length");
                // A field past the end of the line reads as empty text, and a field cut off by the
                // line end reads as what is left. The position still moves by the full length, so
                // lines whose trailing blank fields are missing still read.
                var text = position >= line.Length ? string.Empty
                    : line.Substring(position, Math.Min(length, line.Length - position));
                position += length;
                var property = type.GetProperty((string)element.Attribute("name"));
                property.SetValue(bean, Parse(text, property.PropertyType, (string)element.Attribute("format")));
            }

            // Blocks follow the fields in any order, each told by its identifier.
            while (position < line.TrimEnd().Length)
            {
                var start = position;
                // The first segment whose literal identifier matches at the current position is
                // read. When none matches, the loop stops and the unread rest is left to the
                // caller.
                var segment = segments.FirstOrDefault(x => Matches(x, line, start));
                if (segment == null)
                    break;

                var value = ReadGroup(segment, line, ref position);
                var property = type.GetProperty((string)segment.Attribute("name"));
                // A collection block is appended to the list the property already holds, so that
                // property needs a non-null list; any other block replaces the property's value.
                if ((string)segment.Attribute("collection") != null)
                    ((IList)property.GetValue(bean)).Add(value);
                else
                    property.SetValue(bean, value);
            }

            return bean;
        }

        private static object Parse(string text, Type type, string format)
        {
            // Only trailing spaces are removed here; numbers and dates are trimmed on both sides
            // below, so " 42" parses as 42.
            var value = text.TrimEnd();
            var underlying = Nullable.GetUnderlyingType(type);
            if (type == typeof(string))
                return value;
            // Flags are true only for J; a blank field or any other letter gives false.
            if (type == typeof(bool))
                return value == "J";
            // A blank field gives null for nullable and reference types and the default value,
            // such as 0, for other value types.
            if (value.Trim().Length == 0)
                return underlying != null || !type.IsValueType ? null : Activator.CreateInstance(type);

            var target = underlying ?? type;
            if (target == typeof(int))
                return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (target == typeof(decimal))
                return decimal.Parse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
            // Dates use the layout's format attribute, or yyyyMMdd when it has none.
            if (target == typeof(LocalDate))
                return LocalDatePattern.CreateWithInvariantCulture(format ?? "yyyyMMdd").Parse(value.Trim()).Value;
            if (target == typeof(DateTime))
                return DateTime.ParseExact(value.Trim(), format ?? "yyyyMMdd", CultureInfo.InvariantCulture);
            // Any other property type stops the read with NotSupportedException.
            throw new NotSupportedException("Feldtyp " + type + " wird nicht unterstützt.");
        }
    }
}
