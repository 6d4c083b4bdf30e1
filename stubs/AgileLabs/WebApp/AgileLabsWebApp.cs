// Stand-in for the outside AgileLabs framework: the start of the web host. It builds the web
// application, runs every register the type finder finds, adds controllers, registers IScoped
// classes and lays out the request pipeline stages around routing.
using AgileLabs.AgileLabContexts;
using AgileLabs.Infrastructure;
using AgileLabs.Sessions;
using AgileLabs.TypeFinders;
using AgileLabs.WebApp.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AgileLabs.WebApp
{
    public static class AgileLabsWebApp
    {
        /// <summary>
        /// The application, built and ready to run or start.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            Context.BootstrapLogger = LoggerFactory.Create(logging => logging.AddConsole()).CreateLogger("Bootstrap");
            var builder = WebApplication.CreateBuilder(args);
            var buildContext = new AppBuildContext(builder.Configuration, builder.Environment);
            var typeFinder = new AppTypeFinder();
            Singleton<AppBuildContext>.Instance = buildContext;
            Singleton<ITypeFinder>.Instance = typeFinder;

            var registers = typeFinder.FindClassesOfType<IServiceRegister>()
                .Select(type => Activator.CreateInstance(type)!)
                .OrderBy(register => (register as IApplicationConfigOrder)?.Order ?? 0)
                .ToList();

            var services = builder.Services;
            services.AddSingleton<ITypeFinder>(typeFinder);
            services.AddHttpContextAccessor();
            services.AddScoped<IRequestSession, RequestSession>();
            foreach (IServiceRegister register in registers)
            {
                register.ConfigureServices(services, buildContext);
            }
            var mvc = services.AddControllers(mvcOptions =>
            {
                foreach (var config in registers.OfType<IMvcOptionsConfig>())
                {
                    config.ConfigureMvcOptions(mvcOptions, buildContext);
                }
            });
            foreach (var assembly in typeFinder.GetAssemblies())
            {
                mvc.AddApplicationPart(assembly);
            }
            foreach (var type in typeFinder.FindClassesOfType<IScoped>())
            {
                services.AddScoped(type);
                foreach (var serviceType in type.GetInterfaces().Where(serviceType => serviceType != typeof(IScoped)))
                {
                    services.AddScoped(serviceType, serviceProvider => serviceProvider.GetRequiredService(type));
                }
            }

            var app = builder.Build();
            Context.RootServiceProvider = app.Services;

            var pipline = new RequestPiplineCollection();
            foreach (var register in registers.OfType<IRequestPiplineRegister>())
            {
                pipline = register.Configure(pipline, buildContext);
            }
            foreach (var configure in pipline.GetStage(RequestPiplineStage.BeforeRegular).Concat(pipline.GetStage(RequestPiplineStage.Middleware)))
            {
                configure(app);
            }
            app.UseRouting();
            foreach (var configure in pipline.GetStage(RequestPiplineStage.BeforeEnd))
            {
                configure(app);
            }
            foreach (var config in registers.OfType<IEndpointConfig>())
            {
                config.ConfigureEndpoints(app, buildContext);
            }
            return app;
        }
    }
}
