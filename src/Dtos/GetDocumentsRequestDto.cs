/*
 * Asks for several documents by id, with a nullable flag for including each one's metadata.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class GetDocumentsRequestDto
    {
        public IReadOnlyList<string> DocumentIds { get; set; }
        public bool? IncludeMetadata { get; set; }
    }
}
