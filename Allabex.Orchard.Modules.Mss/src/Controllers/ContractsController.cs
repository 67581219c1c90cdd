/*
 * Serves the signed-in user's pages for rental contracts: a paged, filterable contract list, one
 * contract with its operations, and printable payment bills for outstanding debt. Each action
 * loads the user's arendators from IMssService, returns ErrorAction when there are none, and picks
 * the active one with GetActiveArendator from the requested ArendatorId. Contract data is then
 * fetched through that arendator. Index also stores a chosen ArendatorId in a cookie, so later
 * list requests without the parameter reuse it.
 */
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Allabex.Orchard.Modules.Mss.Builders;
using Allabex.Orchard.Modules.Mss.Models;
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
using System.Threading.Tasks;

namespace Allabex.Orchard.Modules.Mss.Controllers
{
    public class ContractsController : BaseMssController
    {
        private readonly IMssService mssService;
        /// <summary>
        /// Kept as dynamic so shape builders such as Pager can be called by name and chained at
        /// runtime.
        /// </summary>
        private readonly dynamic New;
        private readonly MssServiceConfig mssServiceConfig;

        public ContractsController
            (IMssService mssService
            , IShapeFactory shapeFactory
            , IOptions<MssServiceConfig> options)
        {
            this.mssService = mssService;
            New = shapeFactory;
            this.mssServiceConfig = options.Value;
        }

        [Authorize]
        public async Task<ActionResult> Index(ContractListOptions options, PagerParameters pagerParameters, long ArendatorId = 0)
        {
            // The page size of 10 here must match the offset and take passed to
            // GetContractsBunchAsync below, or the pager and the listed rows disagree.
            Pager pager = new Pager(pagerParameters, 10);

            if (ArendatorId > 0)
            {
                // Only a positive id is remembered; the cookie lasts 200 days from now.
                Response.Cookies.Append("arendatorId", ArendatorId.ToString(), new CookieOptions() { Expires = DateTimeOffset.UtcNow.AddDays(200) });
                ViewBag.ArendatorId = ArendatorId;
            } else if (Request.Cookies.ContainsKey("arendatorId"))
                long.TryParse(Request.Cookies["arendatorId"], out ArendatorId);

            IList<Arendator> arendators = await mssService.GetArendatorsAsync(this.User);
            if (arendators.Count == 0) return ErrorAction("Арендатор не найден");
            Arendator activeArendator = mssService.GetActiveArendator(arendators, ArendatorId);
            // The offset is 10 × (page − 1): page 3 skips 20 rows and takes 10, and a missing page
            // gives offset 0. "Type" and "Status" are the columns whose distinct values come back
            // for the filter options.
            ContractsBunch result = await mssService.GetContractsBunchAsync(activeArendator, 10 * ((pagerParameters.Page ?? 1) - 1), 10, options, new string[] { "Type", "Status" });

            // Only the number filter goes into the pager's route data, so pager links keep
            // Options.Number but not any other filter value.
            RouteData routeData = new RouteData();
            routeData.Values.Add("Options.Number", options.Number);

            // TotalItemCount comes from the service total rather than the returned page, so the
            // pager can count every page.
            dynamic pagerShape = (await New.Pager(pager))
                .TotalItemCount(result.Total)
                .TagName("ul")
                .ItemTagName("li")
                .Classes("pagination")
                .ItemClasses(new List<string> { "pager-item" })
                .RouteData(routeData);

            ContractListViewModel contractList = new ContractListViewModel
            {
                ActiveArendator = activeArendator,
                Contracts = result.Contracts,
                FilterOptions = result.UniqueColumns,
                Options = options,
                Pager = pagerShape
            };


            ViewBag.Arendators = arendators;
            return View(contractList);
        }

        [Authorize]
        public async Task<ActionResult> Detail(long id, long ArendatorId)
        {

            IList<Arendator> arendators = await mssService.GetArendatorsAsync(this.User);
            if (arendators.Count == 0) return ErrorAction("Арендатор не найден");
            var arendator = mssService.GetActiveArendator(arendators, ArendatorId);
            Contract contract = await mssService.GetContractAsync(arendator, id);
            if (contract == null)
            {
                return ErrorAction("Контракт не найден");
            }
            IList<ContractOperation> contractOperations = await mssService.GetContractOperationsAsync(contract.Id);

            // The first entry links back to this page with the same ids; the "{parent}" entry
            // points to the contract list.
            ViewBag.Breadcrumbs = new List<(string Name, string Link)>
            {
               ("Контракт", $"~/mss/Contracts/Detail/{id}?arendatorId={ArendatorId}"),
               ("{parent}", "~/mss/contracts"),
            };
            ViewBag.Contract = contract;
            ViewBag.ContractOperations = contractOperations;
            // This is the requested id as passed in, not read back from the arendator that
            // GetActiveArendator chose.
            ViewBag.ActiveArendatorId = ArendatorId;

            return View();
        }

        [Authorize]
        public async Task<ActionResult> PrintBill(long id, long ArendatorId)
        {
            // The config switch is checked before any service call, so a disabled feature makes no
            // backend requests.
            if (mssServiceConfig.PrintBillDisable) return Forbid();

            IList<Arendator> arendators = await mssService.GetArendatorsAsync(this.User);
            if (arendators.Count == 0) return ErrorAction("Арендатор не найден");
            var arendator = mssService.GetActiveArendator(arendators, ArendatorId);
            Contract contract = await mssService.GetContractAsync(arendator, id);
            if (contract == null) return ErrorAction("Контракт не найден");

            List<BillViewModel> billViewModels = new List<BillViewModel>();

            // A bill is built only for a positive debt; zero or negative amounts are skipped. The
            // base-debt bill comes before the penalty bill.
            if (contract.DebtBase > 0)
            {
                var bill = new BillViewModelBuilder()
                    .UseContract(contract)
                    .UseArendator(arendator)
                    .WithBillTitle("Реквизиты АРЕНДНАЯ ПЛАТА по договору")
                    .WithBillSumTitle("Сумма к оплате  по основному долгу")
                    .WithSum(contract.DebtBase)
                    .Build();
                billViewModels.Add(bill);
            }

            if (contract.DebtPenalties > 0)
            {
                var bill = new BillViewModelBuilder()
                    .UseContract(contract)
                    .UseArendator(arendator)
                    .WithBillTitle("Реквизиты ПЕНИ по договору")
                    .WithBillSumTitle("Сумма к оплате  по пеням")
                    .WithSum(contract.DebtPenalties)
                    .Build();
                billViewModels.Add(bill);
            }

            ViewBag.ActiveArendatorId = ArendatorId;

            // The list is empty when neither debt is positive.
            return View(billViewModels);
        }

    }
}
