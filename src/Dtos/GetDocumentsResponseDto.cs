/*
 * The documents returned for a request that names several ids.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class GetDocumentsResponseDto
    {
        public IReadOnlyList<DocumentDto> Documents { get; set; }
    }
}
