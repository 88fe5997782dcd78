/*
 * Lets a module action run only while the library is available, the same rule the menu and the
 * scheduled job filter follow; otherwise the request is answered with 404.
 */
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Shell.FeatureFlag;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
internal sealed class DamActionFilterAttribute : ActionFilterAttribute
{
    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var damAvailabilityChecker = context.HttpContext.RequestServices.GetRequiredService<IDamAvailabilityChecker>();
        if (!await damAvailabilityChecker.IsDamAvailableAsync(context.HttpContext.RequestAborted))
        {
            context.Result = new NotFoundResult();
            return;
        }

        await next();
    }
}
