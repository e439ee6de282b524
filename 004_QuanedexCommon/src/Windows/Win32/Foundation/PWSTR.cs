using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    [DebuggerDisplay("{Value}")]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct PWSTR : IEquatable<PWSTR>
    {
        internal readonly unsafe char* Value;

        internal unsafe PWSTR(char* value)
        {
            this.Value = value;
        }

        internal unsafe PWSTR(nint value)
            : this((char*)value)
        {
        }

        public static unsafe implicit operator char*(PWSTR value) => value.Value;

        public static unsafe implicit operator PWSTR(char* value) => new PWSTR(value);

        public static unsafe bool operator==(PWSTR left, PWSTR right)
        {
            return left.Value == right.Value;
        }

        public static bool operator!=(PWSTR left, PWSTR right)
        {
            return !(left == right);
        }

        public unsafe bool Equals(PWSTR other)
        {
            return this.Value == other.Value;
        }

        public override bool Equals(object? obj)
        {
            return obj is PWSTR other && Equals(other);
        }

        public override unsafe int GetHashCode()
        {
            return unchecked((int)Value);
        }

        public override unsafe string? ToString()
        {
            return new PCWSTR(this.Value).ToString();
        }

        public static unsafe implicit operator PCWSTR(PWSTR value)
        {
            return new PCWSTR(value.Value);
        }

        internal unsafe int Length
        {
            get
            {
                return new PCWSTR(this.Value).Length;
            }
        }

        internal unsafe Span<char> AsSpan()
        {
            return this.Value != default ? new Span<char>(this.Value, Length) : default;
        }

        private string? DebuggerDisplay => ToString();
    }
}
