// Stand-in for the outside AgileLabs framework: an error with a code for the API envelope.
namespace AgileLabs.AspNet.WebApis.Exceptions
{
    public class ApiException : Exception
    {
        public ApiException(string code = "", string message = "") : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
