/*
 * Shows a paged list of notifications for one arendator of the signed-in user, fetched through
 * IMssService. The arendator ID comes from the query, is stored in a cookie, and is read back from
 * that cookie on later requests that lack it. The service then picks the active arendator from the
 * user's list using that ID. Each page shows ten items, and a pager shape built from the total
 * count renders the page links.
 */
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Allabex.Orchard.Modules.Mss.Services;
using Allabex.Orchard.Modules.Mss.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using OrchardCore.DisplayManagement;
using OrchardCore.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class NotificationsController : BaseMssController
    {
        private readonly IMssService mssService;
        private readonly dynamic New;
        private readonly MssServiceConfig mssServiceConfig;

        public NotificationsController(
            IMssService mssService,
            IShapeFactory shapeFactory,
            IOptions<MssServiceConfig> options
        )
        {
            this.mssService = mssService;
            New = shapeFactory;
            mssServiceConfig = options.Value;
        }

        [Authorize]
        public async Task<ActionResult> Index(NotificationListOptions options, PagerParameters pagerParameters, long ArendatorId)
        {
            // A configuration switch turns the page off, answering with Forbid before any service
            // call.
            if (mssServiceConfig.NotificationsDisable)
            {
                return Forbid();
            }

            var pager = new Pager(pagerParameters, 10);

            if (ArendatorId > 0)
            {
                // An explicit ID is remembered for 200 days, so later visits without the parameter
                // keep the same arendator.
                Response.Cookies.Append("arendatorId", ArendatorId.ToString(), new CookieOptions { Expires = DateTimeOffset.UtcNow.AddDays(200) });
                ViewBag.ArendatorId = ArendatorId;
            }
            else if (Request.Cookies.ContainsKey("arendatorId"))
            {
                // If the cookie holds no number, TryParse sets ArendatorId to 0, the same as
                // having no choice.
                _ = long.TryParse(Request.Cookies["arendatorId"], out ArendatorId);
            }

            IList<Libs.MssDomainModels.Arendator> arendators = await mssService.GetArendatorsAsync(User);
            if (arendators.Count == 0)
            {
                return ErrorAction("Арендатор не найден");
            }

            var arendator = mssService.GetActiveArendator(arendators, ArendatorId);
            // The offset comes from the 1-based page: page 3 skips 10*(3-1)=20 items and takes 10.
            // Both numbers must match the pager's page size of 10.
            var result = await mssService.GetNotificationsBunchAsync(arendator, 10 * ((pagerParameters.Page ?? 1) - 1), 10, options);

            var routeData = new RouteData();
            // Puts the title filter into the pager's links, so moving between pages keeps the same
            // filter.
            routeData.Values.Add("Options.Title", options.Title);

            var pagerShape = (await New.Pager(pager))
                .TotalItemCount(result.Total)
                .TagName("ul")
                .ItemTagName("li")
                .Classes("pagination")
                .ItemClasses(new List<string>() { "pager-item" })
                .RouteData(routeData);

            var viewModel = new NotificationListViewModel
            {
                Notifications = result.Notifications,
                Options = options,
                Pager = pagerShape
            };

            return View(viewModel);
        }
    }
}
