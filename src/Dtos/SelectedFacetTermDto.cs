/*
 * A chosen facet term, given by its field and value.
 */
namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class SelectedFacetTermDto
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
