// Stand-in for the BeanIO library (not served on NuGet): the members the program calls, writing the
// fixed-length records that a loaded BeanIO mapping describes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace BeanIO
{
    /// <summary>Writes beans to a stream as records of a mapping's stream definition.</summary>
    public interface IBeanWriter : IDisposable
    {
        void Write(object bean);
        void Flush();
        void Close();
    }

    /// <summary>Holds the stream definitions of the loaded mappings and creates writers for them.</summary>
    public class StreamFactory
    {
        private readonly Dictionary<string, XElement> _streams = new Dictionary<string, XElement>(StringComparer.Ordinal);

        private StreamFactory()
        {
        }

        public static StreamFactory NewInstance()
        {
            return new StreamFactory();
        }

        public void Load(Stream mapping)
        {
            var document = XDocument.Load(mapping);
            foreach (var stream in document.Root.Elements().Where(x => x.Name.LocalName == "stream"))
            {
                var format = (string)stream.Attribute("format");
                // This stub accepts only fixedlength streams and throws on any other format,
                // unlike BeanIO, which also reads csv, delimited and xml stream mappings.
                if (format != "fixedlength")
                    throw new NotSupportedException("Stream format " + format + " is not supported.");
                _streams[(string)stream.Attribute("name")] = stream;
            }
        }

        public IBeanWriter CreateWriter(string name, TextWriter writer)
        {
            if (!_streams.TryGetValue(name, out var stream))
                throw new ArgumentException("No stream mapping named '" + name + "' is loaded.", nameof(name));
            return new FixedLengthWriter(stream, writer);
        }

        private sealed class FixedLengthWriter : IBeanWriter
        {
            private readonly XElement _stream;
            private TextWriter _writer;

            public FixedLengthWriter(XElement stream, TextWriter writer)
            {
                _stream = stream;
                _writer = writer;
            }

            public void Write(object bean)
            {
                if (_writer == null)
                    throw new InvalidOperationException("The writer is closed.");
                var typeName = bean.GetType().FullName;
                var record = _stream.Elements().FirstOrDefault(x => x.Name.LocalName == "record" && (string)x.Attribute("class") == typeName)
                             ?? throw new ArgumentException("No record mapping for class " + typeName);
                var line = new System.Text.StringBuilder();
                WriteGroup(record, bean, line);
                _writer.Write(line.ToString());
                _writer.Write("\r\n");
            }

            private static void WriteGroup(XElement group, object bean, System.Text.StringBuilder line)
            {
                foreach (var element in group.Elements())
                {
                    var name = (string)element.Attribute("name");
                    var value = bean.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(bean);
                    if (element.Name.LocalName == "field")
                    {
                        line.Append(Format(value ?? (string)element.Attribute("literal"), (int)element.Attribute("length"), (string)element.Attribute("format")));
                    }
                    else if (element.Name.LocalName == "segment" && value != null)
                    {
                        if ((string)element.Attribute("collection") != null)
                        {
                            foreach (var item in (IEnumerable)value)
                                WriteGroup(element, item, line);
                        }
                        else
                        {
                            WriteGroup(element, value, line);
                        }
                    }
                }
            }

            private static string Format(object value, int length, string format)
            {
                string text;
                var rightAligned = false;
                switch (value)
                {
                    case null:
                        text = string.Empty;
                        break;
                    case bool flag:
                        // Booleans are written as J or N here, unlike BeanIO's default boolean
                        // handler, which writes true or false.
                        text = flag ? "J" : "N";
                        break;
                    case int _:
                    case long _:
                    case decimal _:
                        text = ((IFormattable)value).ToString(format, CultureInfo.InvariantCulture);
                        rightAligned = true;
                        break;
                    case IFormattable formattable when format != null:
                        text = formattable.ToString(format, CultureInfo.InvariantCulture);
                        break;
                    default:
                        text = value.ToString();
                        break;
                }

                if (text.Length > length)
                    return text.Substring(0, length);
                // The field's padding and justify attributes are ignored: numbers always get zeros
                // on the left and all other values spaces on the right, whereas BeanIO pads as the
                // mapping says and by default left-justifies with spaces.
                return rightAligned ? text.PadLeft(length, '0') : text.PadRight(length, ' ');
            }

            public void Flush()
            {
                _writer?.Flush();
            }

            public void Close()
            {
                Flush();
                _writer = null;
            }

            public void Dispose()
            {
                Close();
            }
        }
    }
}
