/*
 * A list of groups, returned along with a total count.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class GroupCollectionDto
    {
        public IReadOnlyList<GroupDto> Groups { get; set; }
        public int TotalCount { get; set; }
    }
}
