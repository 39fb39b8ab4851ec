/*
 * Names the groups to add for publication, and whether to add all users.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class AddPublicationGroupsDto
    {
        public IReadOnlyList<string> GroupIds { get; set; }
        public bool AddToAllUsers { get; set; }
    }
}
