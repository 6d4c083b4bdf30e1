// Stand-in for the outside AgileLabs framework: the codes of the API envelope and their hints.
namespace AgileLabs.StatusCodes
{
    public enum ApiStatusCode
    {
        Success = 200,
        Unauthorized = 401,
        InsufficientAuthorityToAccessInterface = 403,
        Banned = 4011,
        TokenExpiredOrNotEffective = 4012,
        TokenExceptionUnclear = 4013,
        InsufficientAuthorityToAccessInterfaceForNow = 4031,
        ExceptionUnclear = 500
    }

    public static class StatusCodeExtensions
    {
        public static string GetSuggestionHint(ApiStatusCode statusCode)
        {
            switch (statusCode)
            {
                case ApiStatusCode.Success:
                    return "OK";
                case ApiStatusCode.Unauthorized:
                case ApiStatusCode.Banned:
                case ApiStatusCode.TokenExpiredOrNotEffective:
                case ApiStatusCode.TokenExceptionUnclear:
                    return "Please sign in again";
                case ApiStatusCode.InsufficientAuthorityToAccessInterface:
                case ApiStatusCode.InsufficientAuthorityToAccessInterfaceForNow:
                    return "No permission for this interface";
                default:
                    return "Please try again later";
            }
        }
    }
}
