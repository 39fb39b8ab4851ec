/*
 * A facet: the field it counts and the terms found for it.
 */
using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class FacetDto
    {
        public string Field { get; set; }
        public IReadOnlyList<FacetTermDto> Terms { get; set; }
    }
}
