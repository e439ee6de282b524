/*
 * Identifies a message by the name of its data container, compared ordinally without case. The
 * message and transmission constructors take the name from the message's file, so Value is null
 * when there is no file.
 */
using System;
using Quanedex.Entities;

namespace Eve.Uebertragung
{
    /// <summary>
    /// The identity of a message in eXTra: the name of its data container, compared without case.
    /// </summary>
    public class ExtraMessageId : IEquatable<ExtraMessageId>
    {
        public ExtraMessageId(string value)
        {
            Value = value;
        }

        public ExtraMessageId(EveMeldeDaten message)
            : this(message.GetFile()?.GetMessageId())
        {
        }

        public ExtraMessageId(EveDatenSendung transmission)
            : this(transmission.MeldeDaten)
        {
        }

        public string Value { get; }

        /// <summary>
        /// Two IDs with null Value are equal, and "ABC" equals "abc".
        /// </summary>
        public bool Equals(ExtraMessageId other) =>
            other != null && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => Equals(obj as ExtraMessageId);

        /// <summary>
        /// A null Value hashes to 0. The case-insensitive comparer keeps hashes consistent with
        /// Equals, so the type works as a dictionary key.
        /// </summary>
        public override int GetHashCode() => Value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Value);

        public override string ToString() => Value;
    }
}
