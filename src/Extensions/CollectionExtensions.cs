/*
 * Compares dictionaries and lists by content, and turns any sequence into comma-joined text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Same keys, and equal values under each key.
        /// </summary>
        public static bool ContentEquals<TKey, TValue>(this IDictionary<TKey, TValue> source, IDictionary<TKey, TValue> other)
        {
            // Equal counts, with every source key found in other, mean the key sets match; values
            // compare with object.Equals, so two distinct List instances holding the same items
            // count as different.
            if (source.Count != other.Count)
            {
                return false;
            }

            foreach (var pair in source)
            {
                if (!other.TryGetValue(pair.Key, out var value) || !Equals(pair.Value, value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same items in the same order.
        /// </summary>
        public static bool ContentEquals<T>(this IList<T> source, IList<T> other)
        {
            return source.SequenceEqual(other);
        }

        public static string ToArrayString<T>(this IEnumerable<T> source)
        {
            // A null sequence gives an empty string; [1, 2, 3] gives "1, 2, 3".
            return source == null ? string.Empty : string.Join(", ", source);
        }
    }
}
