/*
 * Wraps a document's metadata items, each a name and a value.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class DocumentMetadataCollectionDto
    {
        public IReadOnlyList<DocumentMetadataItemDto> Items { get; set; }
    }
}
