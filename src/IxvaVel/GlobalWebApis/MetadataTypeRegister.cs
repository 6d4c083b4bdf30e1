/*
 * Finds every class implementing IMetadataTypeService and registers each one as a singleton under
 * that interface, so MetadataController can resolve all of them together.
 */
using AgileLabs;
using AgileLabs.Infrastructure;
using AgileLabs.TypeFinders;
using AgileLabs.WebApp.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace IxvaVel.GlobalWebApis
{
    public class MetadataTypeRegister : IServiceRegister
    {
        public int Order => 100;

        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            var serviceTypes = Singleton<ITypeFinder>.Instance
                .FindClassesOfType<IMetadataTypeService>(true);

            foreach (var stype in serviceTypes)
            {
                // Registrations under the same service type add up instead of replacing each
                // other.
                services.AddSingleton(typeof(IMetadataTypeService), stype);
            }           
        }
    }
}
