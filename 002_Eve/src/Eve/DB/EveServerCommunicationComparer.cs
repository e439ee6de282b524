/*
 * Orders and compares EveServerCommunication objects by Id alone, with null sorting before any
 * object; Equals and GetHashCode follow the same rule, so the shared Default instance serves both
 * sorted and hashed collections.
 */
using Quanedex.Entities;

using System.Collections.Generic;

namespace Eve.DB
{
    public class EveServerCommunicationComparer<T> : IComparer<T>, IEqualityComparer<T> where T: EveServerCommunication
    {
        public static EveServerCommunicationComparer<T> Default { get; } = new();

        public int Compare(T x, T y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (ReferenceEquals(null, x)) return -1;
            if (ReferenceEquals(null, y)) return 1;
            return x.Id.CompareTo(y.Id);
        }

        public bool Equals(T x, T y)
        {
            return Compare(x, y) == 0;
        }

        public int GetHashCode(T obj)
        {
            if (ReferenceEquals(null, obj)) return 0;
            return obj.Id.GetHashCode();
        }
    }
}
