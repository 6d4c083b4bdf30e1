/*
 * Creates a DefaultWorkContext bound to the given scope's service provider.
 */
using AgileLabs;
using AgileLabs.WorkContexts;

namespace IxvaVel.WorkContexts;

public class DefaultWorkContextFactory : IWorkContextFactory
{
    public IWorkContextCore Create(IServiceProvider serviceProvider) => new DefaultWorkContext(serviceProvider);
}
