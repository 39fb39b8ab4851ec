// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
using System.Collections.Generic;

namespace Libronix.Utility
{
    public static class StringUtility
    {
        public static string Join(IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }
    }
}
