using Libronix.Utility.Json.Web;

namespace Lorvinix.DocumentSharing.Client
{
    /// <summary>
    /// The base of every response of the document-sharing service.
    /// </summary>
    public abstract class LorvinixAuthenticationWebServiceResponse : AutoWebServiceResponse
    {
    }
}
