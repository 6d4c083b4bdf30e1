// Stand-in for the outside AgileLabs framework: registration of the application's work context
// and the scope that carries one.
using Microsoft.Extensions.DependencyInjection;

namespace AgileLabs.WorkContexts
{
    /// <summary>
    /// Creates the work context of one scope; the application writes it.
    /// </summary>
    public interface IWorkContextFactory
    {
        IWorkContextCore Create(IServiceProvider serviceProvider);
    }

    public static class WorkContextServiceCollectionExtensions
    {
        /// <summary>
        /// One work context per scope (and so per request), reachable as IWorkContextCore,
        /// IWorkContextCoreSetter and the application's two interfaces.
        /// </summary>
        public static IServiceCollection AddCustomWorkContext<TWorkContext, TWorkContextSetter, TFactory>(this IServiceCollection services)
            where TWorkContext : class, IWorkContextCore
            where TWorkContextSetter : class, IWorkContextCoreSetter
            where TFactory : IWorkContextFactory, new()
        {
            var factory = new TFactory();
            services.AddScoped(serviceProvider => factory.Create(serviceProvider));
            services.AddScoped(serviceProvider => (IWorkContextCoreSetter)serviceProvider.GetRequiredService<IWorkContextCore>());
            services.AddScoped(serviceProvider => (TWorkContext)serviceProvider.GetRequiredService<IWorkContextCore>());
            services.AddScoped(serviceProvider => (TWorkContextSetter)serviceProvider.GetRequiredService<IWorkContextCore>());
            return services;
        }
    }

    public sealed class WorkContextScope : IDisposable
    {
        private readonly IServiceScope _scope;

        public WorkContextScope(IServiceProvider serviceProvider)
        {
            _scope = serviceProvider.CreateScope();
            WorkContext = _scope.ServiceProvider.GetRequiredService<IWorkContextCore>();
        }

        public IWorkContextCore WorkContext { get; }

        public void Dispose() => _scope.Dispose();
    }
}
