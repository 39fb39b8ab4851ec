// Stand-in for the document-sharing web service: the starting data that it loads from a JSON file.
using System.Collections.Generic;
using Lorvinix.DocumentSharing.Client.Dtos;

namespace DocumentSharingServer
{
    public sealed class ServiceData
    {
        /// <summary>
        /// Each kind id to its names, by culture.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Kinds { get; set; } = new();
        public List<GroupDto> Groups { get; set; } = new();
        public List<DocumentDto> Documents { get; set; } = new();
    }
}
