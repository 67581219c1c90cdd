/*
 * Redirects both /mss and /mss/Home to the Index action of the Profile controller.
 */
using Microsoft.AspNetCore.Mvc;

namespace Allabex.Orchard.Modules.Mss.Controllers
{

    public class HomeController : Controller
    {
        [Route("/mss")]
        [Route("/mss/Home")]
        public ActionResult Index()
        {
            return RedirectToAction("Index", "Profile");
        }
    }
}
