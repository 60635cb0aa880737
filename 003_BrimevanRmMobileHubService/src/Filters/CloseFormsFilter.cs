/*
 * Before every action runs, it closes all dialogs open through FormManager and then continues. It
 * does nothing after the action.
 */
using Brimevan.Rm.MobileHub.Service.Helpers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Brimevan.Rm.MobileHub.Service.Filters;

public class CloseFormsFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        FormManager.CloseAllOpenDialogs();
        await next();
    }
}
