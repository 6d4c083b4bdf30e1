/*
 * Sets up the web host in one place. It registers services and validators, adds an authentication,
 * authorization, diagnostics and database-commit stage to the request pipeline, maps the RPC,
 * API-doc and default controller endpoints, and puts an anti-XSS model binder and two filters into
 * MVC. The hosting framework calls each interface method while it builds the app.
 */
using AgileLabs;
using AgileLabs.AspNet.WebApis.Filters;
using AgileLabs.Diagnostics;
using AgileLabs.Infrastructure;
using AgileLabs.Storage.PostgreSql;
using AgileLabs.TypeFinders;
using AgileLabs.WebApp.Hosting;
using AgileLabs.WorkContexts;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Selriren.Cms.FileStoreage.AliyunOss;
using IxvaVel.ApiDocs;
using IxvaVel.AspNet.ModelBinders;
using IxvaVel.Authentications;
using IxvaVel.EfCore;
using IxvaVel.RpcServices;
using IxvaVel.WorkContexts;
namespace IxvaVel
{
    public class AppBaseServiceRegister : IServiceRegister, 
        IEndpointConfig, 
        IMvcOptionsConfig,
        IRequestPiplineRegister
    {
        public int Order => 100;

        public RequestPiplineCollection Configure( RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            // Authentication runs before authorization so the user is known when policies are
            // checked. Middleware added later sits inside the earlier ones, so
            // PerRequestDbAutoCommiter wraps the handlers most closely and commits after they
            // finish.
            piplineActions.Register("Security", RequestPiplineStage.BeforeEnd, (app) =>
            {
                app.UseAuthentication();
                app.UseAuthorization();
                app.UseMiddleware<DiagnositicMiddleware>();
                app.UseMiddleware<PerRequestDbAutoCommiter>();
            }, 100);
            return piplineActions;
        }

        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext)
        {
            // The handler is resolved from the request's own service provider on every call, so it
            // gets that request's scoped services. The service and method route values are left
            // for ProcessRpcRequest to read.
            endpoints.Map("/rpc/{service}/{method}", (httpContext) =>
            {
                var handler = httpContext.RequestServices
                .GetRequiredService<RpcServiceHandler>();
                return handler.ProcessRpcRequest(httpContext);
            });
            endpoints.MapApiDocs();
            endpoints.MapDefaultControllerRoute();
        }

        public void ConfigureMvcOptions(Microsoft.AspNetCore.Mvc.MvcOptions mvcOptions, AppBuildContext appBuildContext)
        {
            // MVC uses the first provider that returns a binder, so inserting at index 0 puts
            // AntiXssBinder ahead of the built-in providers.
            mvcOptions.ModelBinderProviders.Insert(0, new AntiXssBinder());
            mvcOptions.Filters.Add<ExceptionHandlerFilter>();
            mvcOptions.Filters.Add<EnvelopFilterAttribute>();
        }

        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            services.AddScoped<AliyunOssClient>();
            services.AddCustomWorkContext<IWorkContext, IWorkContextSetter, DefaultWorkContextFactory>();
            services.RegisterPostgreSql();
            // Assemblies from this type finder are scanned below for FluentValidation validators.
            var typeFinder = Singleton<ITypeFinder>.Instance;

            services.AddFluentValidationAutoValidation();
            services.AddFluentValidationClientsideAdapters();
            services.AddValidatorsFromAssemblies(typeFinder.GetAssemblies());
            services.ConfigureSecurityServices();
            services.RegisterIxvaVelInfraSystem(buildContext);
        }
    }
}
