/*
 * An exception that carries only a message, passed to System.Exception.
 */
namespace BrateVan.WebServicesBase
{
    public class WebRequestBadRequestException : System.Exception
    {
        public WebRequestBadRequestException(string message) :
            base(message)
        { }
    }
}
