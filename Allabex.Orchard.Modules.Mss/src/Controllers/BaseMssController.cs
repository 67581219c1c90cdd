/*
 * Gives controllers a shared way to show a failure: the Error view rendered with one warning
 * alert.
 */
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.Services;
using Allabex.Orchard.Modules.Mss.ViewModels;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class BaseMssController: Controller
    {
        protected ActionResult ErrorAction(String errorMsg)
        {
            // Alerts map a severity key to its messages; here one warning.
            ViewBag.Alerts = new Dictionary<string, List<string>>() {
                { "warning", new List<string>{ errorMsg } }
            };
            return View("Error");
        }
    }
}
