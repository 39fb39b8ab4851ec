/*
 * Names the groups to remove from publication, and whether to remove all users.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class RemovePublicationGroupsDto
    {
        public IReadOnlyList<string> GroupIds { get; set; }
        public bool RemoveFromAllUsers { get; set; }
    }
}
