using IxvaVel.WorkContexts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace IxvaVel.AspNet;

public abstract class MeldeZoControllerBase : ControllerBase
{
    /// <summary>
    /// The work context of the current request.
    /// </summary>
    protected IWorkContext WorkContext => HttpContext.RequestServices.GetRequiredService<IWorkContext>();
}
