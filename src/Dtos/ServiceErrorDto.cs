/*
 * An error reported by the service, carrying a human-readable message.
 */
namespace Lorvinix.DocumentSharing.Client.Dtos
{
    public sealed class ServiceErrorDto
    {
        public string Message { get; set; }
    }
}
