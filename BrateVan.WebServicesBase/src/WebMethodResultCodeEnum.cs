namespace BrateVan.WebServicesBase
{
    /// <remarks>Since AtlasMapSvr implements 'fast' mode Web API operations,
    /// these result codes are used with the 'WebServices' mode of operation, only.
    /// These codes are only used in SOAP operations of the AtlasMapSvr Web API.
    /// <para>You can find descriptions for common HTTP status codes on the internet.</para></remarks>
    public enum WebMethodResultCodeEnum
    {
        //******************General**************
        /// <summary>Success</summary>
        RESULT_OK = 200,
        /// <summary>Submitted data accepted and added to queue</summary>
        RESULT_ACCEPTED = 202,
        /// <summary>Incorrect request was sent by user</summary>
        RESULT_BAD_REQUEST = 400,
        /// <summary>Data access denied</summary>
        RESULT_NOT_AUTHORIZED = 403,
        /// <summary>General error</summary>
        /// <remarks>Causes include: internal database errors, invalid data submitted</remarks>
        RESULT_INTERNAL_SERVER_ERROR = 500,
    }
}
