using System.Collections.Generic;

namespace Lorvinix.DocumentSharing.Client.Dtos
{
    /// <summary>
    /// Items to add and to remove. For metadata, an added item replaces the one of the same Name, and
    /// a removed one is matched by Name.
    /// </summary>
    public sealed class CollectionChangeSetDto<T>
    {
        public IReadOnlyList<T> Add { get; set; }
        public IReadOnlyList<T> Remove { get; set; }
    }
}
