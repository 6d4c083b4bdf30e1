// Stand-in for the outside AgileLabs framework: resolving through a work context.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace AgileLabs.WorkContexts.Extensions
{
    public static class WorkContextExtensions
    {
        /// <summary>
        /// Null when the service is not registered.
        /// </summary>
        public static T? Resolve<T>(this IWorkContextCore workContext) => workContext.ServiceProvider.GetService<T>();

        public static object Resolve(this IWorkContextCore workContext, Type serviceType) => workContext.ServiceProvider.GetRequiredService(serviceType);

        /// <summary>
        /// A new scope whose work context carries this context's identity.
        /// </summary>
        public static WorkContextScope CreateScopeWithWorkContext(this IWorkContextCore workContext)
        {
            var scope = new WorkContextScope(workContext.ServiceProvider);
            ((IWorkContextCoreSetter)scope.WorkContext).SetIdentity(workContext.Identity);
            return scope;
        }

        /// <summary>
        /// The work context of the current request.
        /// </summary>
        public static T GetCurrentWorkContext<T>(this IServiceProvider serviceProvider) where T : notnull
        {
            var httpContext = serviceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext
                ?? throw new InvalidOperationException("No current request");
            return httpContext.RequestServices.GetRequiredService<T>();
        }
    }
}
