using System.Collections.Generic;

namespace BraroRio.Utility
{
    /// <summary>
    /// an error of a call to the Insight API: HTTP status code (or the exception's HResult) and message
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// the API methods return null instead of an ErrorResponse on success, so a returned
        /// ErrorResponse always means failure.
        /// </summary>
        public int StatusCode { get; set; }
        public string Message { get; set; }

        public ErrorResponse()
        {
        }
    }

    /// <summary>
    /// attribute of an error that the Insight API names
    /// </summary>
    public class ErrorAttribute
    {
    }

    /// <summary>
    /// session of a card registered with Insight: its listener id and its tacho card
    /// </summary>
    public class CardSession
    {
        public int id { get; set; }
        public string tacho_card_id { get; set; }
    }

    /// <summary>
    /// Insight organisation
    /// </summary>
    public class Organisation
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// role of the user in the access token ("rol"): its organisation id
    /// </summary>
    public class JwtRol
    {
        /// <summary>
        /// held as text; GetOidListFromJWT skips values that are not an int, while
        /// GetOrganisationList sends the first one as it is.
        /// </summary>
        public string Oid { get; set; }
    }
}
