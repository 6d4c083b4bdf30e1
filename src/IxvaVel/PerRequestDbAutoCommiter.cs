/*
 * Middleware that lets the rest of the request finish and then commits the request's
 * IDbContextCommiter, if one is registered.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using IxvaVel.EfCore;

namespace IxvaVel
{
    public class PerRequestDbAutoCommiter
    {
        private readonly Microsoft.AspNetCore.Http.RequestDelegate _next;
        public PerRequestDbAutoCommiter(Microsoft.AspNetCore.Http.RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(Microsoft.AspNetCore.Http.HttpContext context)
        {
            // The next middleware is awaited first so the commit sees all work done by the
            // handlers. If a handler throws, the exception propagates and the commit is skipped.
            await _next.Invoke(context);

            var autoCommiter = context.RequestServices.GetService<IDbContextCommiter>();

            if (autoCommiter != null)
            {
                await autoCommiter.CommitAsync();
            }
        }
    }
}
