/*
 * One metadata entry of a document: a name and its string value.
 */
namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class DocumentMetadataItemDto
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
