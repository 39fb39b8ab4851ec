// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Libronix.Utility
{
    public static class EnumerableUtility
    {
        public static IEnumerable<T> EmptyIfNull<T>(IEnumerable<T> sequence)
        {
            return sequence ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Copies the sequence into a new read-only collection.
        /// </summary>
        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> sequence)
        {
            return sequence.ToList().AsReadOnly();
        }
    }
}
