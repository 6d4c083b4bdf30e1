// Stand-in for the outside AgileLabs framework: who the work context acts for.
namespace AgileLabs.WorkContexts.WorkContextProperties
{
    public class WorkContextIdentityInfo
    {
        public string? Id { get; set; }

        public string? Name { get; set; }

        public bool IsAuthenticated { get; set; }

        public string? Ssid { get; set; }
    }
}
