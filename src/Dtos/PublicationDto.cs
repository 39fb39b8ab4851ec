/*
 * A document's publication state: the group ids it is published to and whether it is published to
 * everyone.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class PublicationDto
    {
        public IReadOnlyList<string> GroupIds { get; set; }
        public bool IsPublishedToEveryone { get; set; }
        /// <summary>
        /// The revision published.
        /// </summary>
        public long RevisionNumber { get; set; }
    }
}
