using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class ListDocumentsResultDto
    {
        public IReadOnlyList<DocumentDto> Documents { get; set; }
        /// <summary>
        /// The count of the documents matched, before offset and limit.
        /// </summary>
        public int TotalCount { get; set; }
        public IReadOnlyList<FacetDto> Facets { get; set; }
    }
}
