/*
 * Registers API versioning and Swagger generation services, maps the Swagger JSON endpoints and
 * adds Swagger UI middleware in the request pipeline. The pipeline step first mounts one UI under
 * the request base path that shows the "default" document. It then mounts one UI per controller
 * group name under "{group}/{subsystem}/swagger", and each of those lists one document per API
 * version. SetOption applies the shared display settings to every UI before its own prefix and
 * endpoints are set.
 */
using AgileLabs.Infrastructure;
using AgileLabs.WebApp.Hosting;
using Asp.Versioning.ApiExplorer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.SwaggerUI;
using AgileLabs;
using AgileLabs.WebApp;
using IxvaVel.ApiDocs;

namespace IxvaVel
{
    public class ApiDocsRegister : IServiceRegister, IApplicationConfigOrder, IRequestPiplineRegister, IEndpointConfig
    {
        /// <summary>
        /// Position of this register relative to others; the service bus and auth registers in this
        /// program use 1.
        /// </summary>
        public int Order => 100;

        public RequestPiplineCollection Configure(RequestPiplineCollection piplineActions, AppBuildContext buildContext)
        {
            piplineActions.Register("ApiDocs-Swagger", RequestPiplineStage.Middleware, app =>
            {
                var descriptionProvider = app.ApplicationServices.GetRequiredService<IApiVersionDescriptionProvider>();
                // Strips leading, trailing and doubled slashes, so a base path of "/api//core/"
                // becomes "api/core" and the UI prefix below becomes "api/core/swagger".
                var basePath = string.Join("/", buildContext.GetRequestBasePath().Split("/", StringSplitOptions.RemoveEmptyEntries));
                app.UseSwaggerUI(options =>
                {
                    SetOption(options);
                    options.RoutePrefix = basePath + "/swagger";

                    options.DefaultModelRendering(ModelRendering.Model);

                    // Relative URL, resolved against the UI page's own route prefix.
                    options.SwaggerEndpoint($"default/swagger.json", "default");
                });
                var hostconfig = Singleton<AppBuildContext>.Instance.GetAppHostConfig();
                string subSystemPath = hostconfig.SubSystemName.GetLownerName();
                foreach (var apiTypeName in ControllerGroupNames.GetAllNames())
                {
                    app.UseSwaggerUI(options =>
                    {
                        SetOption(options);

                        // Every version adds an endpoint to the same UI, so one page offers a
                        // dropdown of versions for the group.
                        foreach (ApiVersionDescription description in descriptionProvider.ApiVersionDescriptions)
                        {
                            // Assigned on each iteration, but the value depends only on the group,
                            // so every pass writes the same prefix.
                            options.RoutePrefix = $"{apiTypeName.ToLower()}/{subSystemPath}/swagger";

                            options.DefaultModelRendering(ModelRendering.Model);
                            // The document name joins the lowercased group and the version group
                            // name, so group "Admin" with version group "v1" gives
                            // "admin-v1/swagger.json".
                            options.SwaggerEndpoint($"{apiTypeName.ToLower()}-{description.GroupName}/swagger.json", $"{apiTypeName.ToLower()}-{description.GroupName}");
                        }
                    });
                }
            }, 1);

            return piplineActions;
        }

        public void ConfigureEndpoints(IEndpointRouteBuilder endpoints, AppBuildContext appBuildContext)
        {
            // Serves the JSON documents that the UIs registered in the pipeline step request.
            endpoints.MapSwagger();
        }

        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            services.AddApiVersioningConfigured();
            services.AddSwaggerSwashbuckleConfigured();
        }

        static void SetOption(SwaggerUIOptions options)
        {
            options.DocExpansion(DocExpansion.None);
            options.ShowCommonExtensions();
            options.ShowExtensions();
            options.DefaultModelExpandDepth(1);
            options.DefaultModelRendering(ModelRendering.Model);
            options.DefaultModelsExpandDepth(1);
        }
    }
}
