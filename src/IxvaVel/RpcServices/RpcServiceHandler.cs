/*
 * Calls a service method by reflection. The route's service and method names pick a public
 * instance method on a type that the request scope can resolve. The JSON array in the body fills
 * its arguments by position. The awaited result, or any error, is written as an EnvelopMessage.
 */
using System.Reflection;
using AgileLabs.AspNet.WebApis;
using AgileLabs.AspNet.WebApis.Exceptions;
using AgileLabs.Json;
using AgileLabs.Sessions;
using AgileLabs.StatusCodes;
using AgileLabs.TypeFinders;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxvaVel.RpcServices;

/// <summary>
/// Calls a public method of a service of the application: /rpc/{service}/{method}, with the
/// arguments as a JSON array in the body, and writes the result in the envelope.
/// </summary>
public class RpcServiceHandler
{
    private readonly ITypeFinder _typeFinder;

    public RpcServiceHandler(ITypeFinder typeFinder)
    {
        _typeFinder = typeFinder;
    }

    public async Task ProcessRpcRequest(HttpContext httpContext)
    {
        var envelope = new EnvelopMessage<object>
        {
            Tid = httpContext.RequestServices.GetRequiredService<IRequestSession>().Tid
        };
        try
        {
            // A missing route value gives a null name, which matches no type and ends in the
            // service-not-found error.
            envelope.Data = await InvokeAsync(httpContext, httpContext.GetRouteValue("service")?.ToString(), httpContext.GetRouteValue("method")?.ToString());
        }
        catch (Exception exception)
        {
            // Invoke wraps synchronous exceptions thrown by the target in
            // TargetInvocationException; unwrapping it reports the service's own message.
            var error = exception is TargetInvocationException { InnerException: not null } ? exception.InnerException : exception;
            envelope.Code = (int)ApiStatusCode.ExceptionUnclear;
            envelope.ErrMsg = error.Message;
            envelope.Msg = StatusCodeExtensions.GetSuggestionHint(ApiStatusCode.ExceptionUnclear);
        }
        httpContext.Response.ContentType = "application/json; charset=utf-8";
        await httpContext.Response.WriteAsync(JsonConvert.SerializeObject(envelope, JsonNetSerializerSettings.Instance));
    }

    private async Task<object?> InvokeAsync(HttpContext httpContext, string? serviceName, string? methodName)
    {
        // The service is the first type of that name, in any case, that the request's services resolve.
        var (serviceType, service) = _typeFinder.GetAssemblies()
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => string.Equals(type.Name, serviceName, StringComparison.OrdinalIgnoreCase))
            .Select(type => (type, instance: httpContext.RequestServices.GetService(type)))
            .FirstOrDefault(candidate => candidate.instance != null);
        if (service == null)
        {
            throw new ApiException(message: $"未找到服务:[{serviceName}]");
        }

        // An empty or whitespace body means zero arguments. A body that is not an array, such as
        // {"a":1}, makes JArray.Parse throw.
        using var reader = new StreamReader(httpContext.Request.Body);
        var body = await reader.ReadToEndAsync();
        var arguments = string.IsNullOrWhiteSpace(body) ? new JArray() : JArray.Parse(body);
        // Overloads are told apart only by parameter count. For the body [1,"x"], the first public
        // method with that name and two parameters is chosen, whatever its parameter types.
        var method = serviceType!.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == arguments.Count)
            ?? throw new ApiException(message: $"服务:[{serviceName}]没有{arguments.Count}个参数的方法:[{methodName}]");

        // Each JSON element is converted to the type of its parameter at the same position. A
        // failed conversion throws before the method runs.
        var parameters = method.GetParameters().Select((parameter, index) => arguments[index].ToObject(parameter.ParameterType)).ToArray();
        var result = method.Invoke(service, parameters);
        if (result is Task task)
        {
            await task;
            // A Task<T> yields its value through Result after the await; a plain Task gives null
            // data.
            return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
        }
        return result;
    }
}
