/*
 * Wraps a raw pointer to a zero-terminated UTF-16 string for native calls. Equality and hashing
 * use the address only, never the characters. Length, ToString and AsSpan treat a null pointer as
 * empty or null, and otherwise read characters up to the terminator.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    [DebuggerDisplay("{DebuggerDisplay}")]
    internal readonly struct PCWSTR : IEquatable<PCWSTR>
    {
        internal readonly unsafe char* Value;

        internal unsafe PCWSTR(char* value)
        {
            this.Value = value;
        }

        public static unsafe explicit operator char*(PCWSTR value) => value.Value;

        public static unsafe implicit operator PCWSTR(char* value) => new PCWSTR(value);

        public unsafe bool Equals(PCWSTR other)
        {
            return this.Value == other.Value;
        }

        public override bool Equals(object? obj)
        {
            return obj is PCWSTR other && Equals(other);
        }

        public override unsafe int GetHashCode()
        {
            // Uses the low 32 bits of the address, in line with the address-based Equals.
            return unchecked((int)Value);
        }

        internal unsafe int Length
        {
            get
            {
                char* value = this.Value;
                if (value == default)
                {
                    return 0;
                }

                // Length is not stored but recounted on each call. For "abc" the walk stops at the
                // fourth char, giving 3.
                while (*value != 0)
                {
                    value++;
                }

                return checked((int)(value - this.Value));
            }
        }

        public override unsafe string? ToString()
        {
            return this.Value != default ? new string(this.Value) : null;
        }

        internal unsafe ReadOnlySpan<char> AsSpan()
        {
            // The span covers the characters only, without the terminating zero.
            return this.Value != default ? new ReadOnlySpan<char>(this.Value, this.Length) : default;
        }

        private string? DebuggerDisplay => ToString();
    }
}
