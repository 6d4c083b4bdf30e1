// Stand-in for the outside AgileLabs framework: the MVC filters that put action results and
// action errors into the API envelope.
using AgileLabs.AspNet.WebApis.Exceptions;
using AgileLabs.Sessions;
using AgileLabs.StatusCodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AgileLabs.AspNet.WebApis.Filters
{
    /// <summary>
    /// Wraps the value of an object result, null included, in an envelope.
    /// </summary>
    public class EnvelopFilterAttribute : ResultFilterAttribute
    {
        public override void OnResultExecuting(ResultExecutingContext context)
        {
            if (context.Result is ObjectResult result && result.Value is not EnvelopMessage<object>)
            {
                var tid = context.HttpContext.RequestServices.GetRequiredService<IRequestSession>().Tid;
                context.Result = new ObjectResult(new EnvelopMessage<object>(result.Value!) { Tid = tid }) { StatusCode = result.StatusCode };
            }
        }
    }

    /// <summary>
    /// An exception thrown by an action becomes an envelope with its code and message.
    /// </summary>
    public class ExceptionHandlerFilter : IExceptionFilter
    {
        private readonly ILogger<ExceptionHandlerFilter> _logger;

        public ExceptionHandlerFilter(ILogger<ExceptionHandlerFilter> logger)
        {
            _logger = logger;
        }

        public void OnException(ExceptionContext context)
        {
            _logger.LogError(context.Exception, "Action Exception");
            var code = context.Exception is ApiException apiException && int.TryParse(apiException.Code, out var apiCode)
                ? apiCode
                : (int)ApiStatusCode.ExceptionUnclear;
            context.Result = new ObjectResult(new EnvelopMessage<object>
            {
                Code = code,
                ErrMsg = context.Exception.Message,
                Msg = StatusCodeExtensions.GetSuggestionHint((ApiStatusCode)code),
                Tid = context.HttpContext.RequestServices.GetRequiredService<IRequestSession>().Tid
            });
            context.ExceptionHandled = true;
        }
    }
}
