// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
namespace Libronix.Utility.Json.Web
{
    /// <summary>
    /// The base of a response that AutoWebServiceRequest fills by its status: the property named as
    /// the status (Ok, Created, NotFound, ...) is set to true where it is a bool, else to the body
    /// read as JSON, and a string property Location gets the Location header.
    /// </summary>
    public abstract class AutoWebServiceResponse
    {
    }
}
