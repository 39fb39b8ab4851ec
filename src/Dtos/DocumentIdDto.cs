namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class DocumentIdDto
    {
        /// <summary>
        /// In the lowercase dash-free form that the routes use.
        /// </summary>
        public string DocumentId { get; set; }
    }
}
