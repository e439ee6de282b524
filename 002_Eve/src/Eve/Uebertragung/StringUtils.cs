using System.Collections.Generic;
using System.Linq;

namespace Eve.Uebertragung
{
    public static class StringUtils
    {
        /// <summary>The text cut to at most maxLength characters.</summary>
        public static string MaxLength(string text, int maxLength)
        {
            return text != null && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>The items in consecutive groups of at most size items.</summary>
        public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> source, int size)
        {
            return source.Buffer(size);
        }
    }
}
