// Stand-in for the outside AgileLabs framework: the process-wide context that the start fills.
using AgileLabs.WorkContexts;
using Microsoft.Extensions.Logging;

namespace AgileLabs.AgileLabContexts
{
    public static class Context
    {
        public static IServiceProvider RootServiceProvider { get; set; } = null!;

        public static ILogger BootstrapLogger { get; set; } = null!;

        /// <summary>
        /// A new scope of the root provider with its own work context.
        /// </summary>
        public static WorkContextScope CreateScopeWithWorkContext() => new WorkContextScope(RootServiceProvider);
    }
}
