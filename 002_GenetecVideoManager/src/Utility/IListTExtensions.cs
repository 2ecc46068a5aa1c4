/*
 * Adds a value to an IList, or replaces the element that Equals it, as located by IndexOf.
 */
namespace GenetecVideoManager.Utility
{
    using System;
    using System.Collections.Generic;
	using System.Linq;

    public static class IListTExtensions
    {
        public static bool AddOrUpdate<T>(this IList<T> source, T value)
        {
            if (source == null)
            {
                return false;
            }

            // Returns true only when the value is appended. For [a, b] and a value equal to b,
            // index 1 is overwritten and false is returned.
            int indexOf = source.IndexOf(value);
            if (indexOf == -1)
            {
                source.Add(value);
            }
            else
            {
                source[indexOf] = value;
            }

            return indexOf == -1;
        }
        public static void AddOrUpdate<T>(this IList<T> source, IEnumerable<T> values)
        {
            // Applies the single-value overload to each value in turn and ignores its results.
            values.ToList().ForEach(x => source.AddOrUpdate(x));
        }
    }
}
