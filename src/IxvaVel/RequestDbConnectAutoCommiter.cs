/*
 * Middleware that runs the rest of the request pipeline, then commits through the request's
 * IDbContextCommiter, if one is registered.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using IxvaVel.EfCore;

namespace IxvaVel;

public class RequestDbConnectAutoCommiter
{
    private readonly RequestDelegate _next;

    public RequestDbConnectAutoCommiter(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // If a later handler throws, the exception propagates and the commit is skipped.
        await _next(context);

        var committer = context.RequestServices.GetService<IDbContextCommiter>();
        if (committer != null)
            await committer.CommitAsync();
    }
}
