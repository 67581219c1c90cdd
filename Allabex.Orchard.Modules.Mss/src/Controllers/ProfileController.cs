/*
 * Shows and edits the active tenant's profile for a signed-in user. Both Index actions resolve the
 * tenant through GetArendatorAsync, which settles the id from the query or the cookie, loads the
 * user's tenants from IMssService into ViewBag.Arendators and picks one. A missing tenant gives
 * ErrorAction instead of the view.
 */
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Modules.Mss.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    /// <summary>
    /// The active tenant's profile; the tenant is chosen as on the contracts page (query, then
    /// cookie). Only the phone and e-mail can be changed.
    /// </summary>
    public class ProfileController : BaseMssController
    {
        private readonly IMssService mssService;

        public ProfileController(IMssService mssService)
        {
            this.mssService = mssService;
        }

        [Authorize, HttpGet]
        public async Task<ActionResult> Index(long ArendatorId)
        {
            var arendator = await GetArendatorAsync(ArendatorId);
            return arendator == null ? ErrorAction("Арендатор не найден") : View(arendator);
        }

        [Authorize, HttpPost]
        public async Task<ActionResult> Index(long ArendatorId, ArendatorAdditionalInfo info)
        {
            // The tenant to update comes from the list loaded for the current User, not from the
            // posted form.
            var arendator = await GetArendatorAsync(ArendatorId);
            if (arendator == null) return ErrorAction("Арендатор не найден");
            // The service's answers are cached, so the saved values are shown from the form.
            if (await mssService.UpdateAdditionalArendatorInfoAsync(arendator, info) is true)
            {
                arendator.Phone = info.Phone;
                arendator.Email = info.Email;
                // ViewBag.Saved is set only by the POST, to true or false, so the GET view sees it
                // unset.
                ViewBag.Saved = true;
            }
            else ViewBag.Saved = false;
            return View(arendator);
        }

        private async Task<Arendator> GetArendatorAsync(long ArendatorId)
        {
            // Example: ArendatorId=42 in the query writes cookie 42; ArendatorId=0 with cookie
            // "42" reads 42; a cookie that is not a number makes TryParse leave ArendatorId at 0.
            if (ArendatorId > 0)
                Response.Cookies.Append("arendatorId", ArendatorId.ToString(), new CookieOptions() { Expires = DateTimeOffset.UtcNow.AddDays(200) });
            else if (Request.Cookies.ContainsKey("arendatorId"))
                long.TryParse(Request.Cookies["arendatorId"], out ArendatorId);

            var arendators = await mssService.GetArendatorsAsync(User);
            // Set on every call, so both the GET and POST views receive the user's full tenant
            // list alongside the chosen one.
            ViewBag.Arendators = arendators;
            return mssService.GetActiveArendator(arendators, ArendatorId);
        }
    }
}
