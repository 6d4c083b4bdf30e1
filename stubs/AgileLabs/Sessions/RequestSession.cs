// Stand-in for the outside AgileLabs framework: per-request facts; the start registers it scoped.
namespace AgileLabs.Sessions
{
    public interface IRequestSession
    {
        /// <summary>
        /// The trace id of the request.
        /// </summary>
        string Tid { get; }
    }

    public class RequestSession : IRequestSession
    {
        public string Tid { get; } = Guid.NewGuid().ToString("N");
    }
}
