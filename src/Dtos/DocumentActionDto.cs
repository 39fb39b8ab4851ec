namespace Lorvinix.DocumentSharing.Client.Dtos
{
    /// <summary>
    /// What the client does with groups. The route carries the name in lowercase.
    /// </summary>
    public enum DocumentActionDto
    {
        Collaborate,
        Publish,
    }
}
