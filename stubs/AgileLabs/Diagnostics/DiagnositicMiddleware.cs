// Stand-in for the outside AgileLabs framework: logs each request with its status and duration.
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AgileLabs.Diagnostics
{
    public class DiagnositicMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<DiagnositicMiddleware> _logger;

        public DiagnositicMiddleware(RequestDelegate next, ILogger<DiagnositicMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            await _next(context);
            _logger.LogInformation("{Method} {Path} {StatusCode} {Elapsed}ms", context.Request.Method, context.Request.Path, context.Response.StatusCode, stopwatch.ElapsedMilliseconds);
        }
    }
}
