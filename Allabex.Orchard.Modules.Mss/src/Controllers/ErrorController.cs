/*
 * Renders the error view with the exception that ASP.NET Core's exception-handling middleware
 * recorded for the request.
 */
using Allabex.Orchard.Modules.Mss.Services;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.Extensions.Options;
using OrchardCore.DisplayManagement;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class ErrorController : Controller
    {
        public IActionResult Index()
        {
            // The feature exists only when the exception handler re-executed the request, so ex is
            // null otherwise.
            var ex = HttpContext.Features.Get<IExceptionHandlerFeature>();
            ViewBag.Exception = ex?.Error;           
            return View();
        }
    }
}
