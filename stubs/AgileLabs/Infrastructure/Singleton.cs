// Stand-in for the outside AgileLabs framework: process-wide instances that the start sets.
namespace AgileLabs.Infrastructure
{
    public static class Singleton<T>
    {
        public static T Instance { get; set; } = default!;
    }
}
