/*
 * A group, identified by its id and shown by its name.
 */
namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class GroupDto
    {
        public string GroupId { get; set; }
        public string Name { get; set; }
    }
}
