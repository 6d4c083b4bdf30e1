// Stand-in for the outside AgileLabs framework: what the registers are handed at start and the
// contracts through which they add request pipeline steps, endpoints and MVC options.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace AgileLabs.WebApp.Hosting
{
    public class AppBuildContext
    {
        public AppBuildContext(IConfiguration configuration, IHostEnvironment hostEnvironment)
        {
            Configuration = configuration;
            HostEnvironment = hostEnvironment;
        }

        public IConfiguration Configuration { get; }

        public IHostEnvironment HostEnvironment { get; }
    }

    /// <summary>
    /// The stages run in this order; routing comes between Middleware and BeforeEnd.
    /// </summary>
    public enum RequestPiplineStage
    {
        BeforeRegular,
        Middleware,
        BeforeEnd
    }

    public class RequestPiplineCollection
    {
        private readonly List<(string Name, RequestPiplineStage Stage, Action<IApplicationBuilder> Configure, int Order)> _actions = new();

        public void Register(string name, RequestPiplineStage stage, Action<IApplicationBuilder> configure, int order)
        {
            _actions.Add((name, stage, configure, order));
        }

        /// <summary>
        /// The steps of one stage by order, in registration order where the order is equal.
        /// </summary>
        public IEnumerable<Action<IApplicationBuilder>> GetStage(RequestPiplineStage stage)
        {
            return _actions.Where(action => action.Stage == stage).OrderBy(action => action.Order).Select(action => action.Configure);
        }
    }

    public interface IRequestPiplineRegister
    {
        RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext);
    }

    public interface IEndpointConfig
    {
        void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext);
    }

    public interface IMvcOptionsConfig
    {
        void ConfigureMvcOptions(MvcOptions mvcOptions, AppBuildContext appBuildContext);
    }
}
