using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class ListDocumentKindsResultDto
    {
        /// <summary>
        /// The kind ids.
        /// </summary>
        public IReadOnlyList<string> Kinds { get; set; }
    }
}
