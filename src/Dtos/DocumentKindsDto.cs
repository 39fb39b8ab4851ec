using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class DocumentKindsDto
    {
        /// <summary>
        /// Each kind id to its name in the culture asked for.
        /// </summary>
        public IReadOnlyDictionary<string, string> Kinds { get; set; }
    }
}
