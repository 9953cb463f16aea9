using System.Linq;
using NorvaVel.Reports.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace NorvaVel.Reports.Web.Attributes
{
    /// <summary>
    /// Turns a request away to Settings/RegistrationInvalid while the registration is not active.
    /// Anonymous actions (sign-in and account pages) pass, so an admin can still sign in and reach
    /// Settings/Registration.
    /// </summary>
    public sealed class IsRegisteredAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.ActionDescriptor.EndpointMetadata.OfType<IAllowAnonymous>().Any())
                return;

            var registration = context.HttpContext.RequestServices.GetRequiredService<IRegistrationAuthorizationCache>();
            if (!registration.IsActive)
                context.Result = new RedirectToActionResult("RegistrationInvalid", "Settings", null);
        }
    }
}
