using AgileLabs.Infrastructure;
using AgileLabs.WebApp.Hosting;
using Asp.Versioning;
using Asp.Versioning.ApiExplorer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace IxvaVel.ApiDocs;

public static class ApiDocsExtensions
{
    /// <summary>
    /// Versions come from [ApiVersion]; a request without one gets 1.0.
    /// </summary>
    public static IServiceCollection AddApiVersioningConfigured(this IServiceCollection services)
    {
        services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                options.AssumeDefaultVersionWhenUnspecified = true;
            })
            .AddMvc()
            .AddApiExplorer(options =>
            {
                // The group of an API description is its version alone, e.g. "v1"; ApiDocsRegister
                // puts the controller group in front of it.
                options.GroupNameFormat = "'v'VVV";
                options.FormatGroupName = (groupName, apiVersion) => apiVersion;
            });
        return services;
    }

    /// <summary>
    /// The document "default" holds every operation; "{group}-{version}", e.g. "webapi-v1", those of
    /// one controller group and version.
    /// </summary>
    public static IServiceCollection AddSwaggerSwashbuckleConfigured(this IServiceCollection services)
    {
        services.AddSwaggerGen(options => options.DocInclusionPredicate((documentName, description) =>
        {
            var groupName = description.ActionDescriptor.EndpointMetadata.OfType<ApiExplorerSettingsAttribute>().FirstOrDefault()?.GroupName;
            return documentName == "default" || documentName == $"{groupName?.ToLower()}-{description.GroupName}";
        }));
        services.AddOptions<SwaggerGenOptions>().Configure<IApiVersionDescriptionProvider>((options, provider) =>
        {
            options.SwaggerDoc("default", new OpenApiInfo { Title = "default", Version = "default" });
            foreach (var groupName in ControllerGroupNames.GetAllNames())
            {
                foreach (var description in provider.ApiVersionDescriptions)
                {
                    var documentName = $"{groupName.ToLower()}-{description.GroupName}";
                    options.SwaggerDoc(documentName, new OpenApiInfo { Title = documentName, Version = description.ApiVersion.ToString() });
                }
            }
        });
        return services;
    }

    /// <summary>
    /// The documents at the places the Swagger UI pages of ApiDocsRegister load them from, relative
    /// to their route prefixes.
    /// </summary>
    public static void MapApiDocs(this IEndpointRouteBuilder endpoints)
    {
        var buildContext = Singleton<AppBuildContext>.Instance;
        var basePath = string.Join("/", buildContext.GetRequestBasePath().Split("/", StringSplitOptions.RemoveEmptyEntries));
        if (basePath.Length > 0)
        {
            endpoints.MapSwagger(basePath + "/swagger/{documentName}/swagger.json");
        }
        var subSystemPath = buildContext.GetAppHostConfig().SubSystemName.GetLownerName();
        foreach (var groupName in ControllerGroupNames.GetAllNames())
        {
            endpoints.MapSwagger($"{groupName.ToLower()}/{subSystemPath}/swagger/{{documentName}}/swagger.json");
        }
    }
}
