/*
 * One term of a facet: a value and its count.
 */
namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class FacetTermDto
    {
        public string Value { get; set; }
        public int Count { get; set; }
    }
}
