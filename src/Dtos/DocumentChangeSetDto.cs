/*
 * Carries changes for a document: a new title and a group id.
 */
namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class DocumentChangeSetDto
    {
        public string Title { get; set; }
        public string GroupId { get; set; }
    }
}
