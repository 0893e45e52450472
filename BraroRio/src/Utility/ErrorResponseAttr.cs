/*
 * Extends ErrorResponse with one settable ErrorAttribute, null until assigned.
 */
namespace BraroRio.Utility
{
    public class ErrorResponseAttr : ErrorResponse
    {

        public ErrorResponseAttr()
        {

        }

        public ErrorAttribute Attribute { get; set; }

    }
}
