// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
using System;

namespace Libronix.Utility
{
    public static class GuidUtility
    {
        /// <summary>
        /// The 32 lowercase hex digits of the GUID, with no dashes or braces.
        /// </summary>
        public static string ToLowerNoDashString(this Guid guid)
        {
            return guid.ToString("N");
        }
    }
}
