/*
 * A document's record: its id, title, kind, owner id, revision number, collaboration group id, the
 * group ids it is published to and a flag for publication to everyone, plus optional metadata
 * items.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class DocumentDto
    {
        public string DocumentId { get; set; }
        public string Title { get; set; }
        public string Kind { get; set; }
        public string OwnerId { get; set; }
        public long RevisionNumber { get; set; }
        public string CollaborationGroupId { get; set; }
        public IReadOnlyList<string> PublicationGroupIds { get; set; }
        public bool IsPublishedToEveryone { get; set; }
        /// <summary>
        /// Filled only when includeMetadata is true.
        /// </summary>
        public IReadOnlyList<DocumentMetadataItemDto> Metadata { get; set; }
    }
}
