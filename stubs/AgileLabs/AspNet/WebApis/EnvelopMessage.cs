// Stand-in for the outside AgileLabs framework: the envelope every web API answer is wrapped in.
using AgileLabs.StatusCodes;

namespace AgileLabs.AspNet.WebApis
{
    public class EnvelopMessage<T>
    {
        public EnvelopMessage()
        {
        }

        public EnvelopMessage(T data)
        {
            Data = data;
        }

        public int Code { get; set; } = (int)ApiStatusCode.Success;

        public string? Msg { get; set; }

        public string? ErrMsg { get; set; }

        public T? Data { get; set; }

        /// <summary>
        /// The request's trace id.
        /// </summary>
        public string? Tid { get; set; }
    }
}
