// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
namespace Libronix.Utility.Json.Web
{
    /// <summary>
    /// Settings of a JSON web service client. The stand-in reads none.
    /// </summary>
    public class JsonWebServiceClientSettings
    {
    }
}
