using System.Net;
using System.Text.RegularExpressions;
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

[Collection("Program")]
public class MssModuleTests
{
    private readonly ProgramFixture f;

    public MssModuleTests(ProgramFixture fixture) => f = fixture;

    /// <summary>
    /// Counts contract rows by their links to the detail page, one link per row.
    /// </summary>
    private static int Rows(string html) => Regex.Matches(html, "Contracts/Detail/").Count;

    [Fact]
    public async Task ProfilePageShowsTenantAndSavesContacts()
    {
        var client = (await f.SignInEsiaAsync("1000001")).Client;
        // Both the module root and /mss/Home redirect to the profile.
        foreach (var path in new[] { "/mss", "/mss/Home" })
            Assert.Equal("/mss/Profile", ProgramFixture.PathOf((await client.GetAsync(path)).Headers.Location));
        var page = await client.GetStringAsync("/mss/Profile?arendatorId=101");
        Assert.Contains("Индивидуальный предприниматель Иванов Иван Иванович", page);
        Assert.Contains("<span class=\"fio\">Иванов Иван Иванович</span>", page);

        // The form is posted with the antiforgery token taken from the page just loaded.
        page = await (await client.PostAsync("/mss/Profile", ProgramFixture.Form(("arendatorId", "101"), ("Phone", "+7(900)111-11-11"),
            ("Email", "new@example.ru"), ("__RequestVerificationToken", ProgramFixture.Token(page))))).Content.ReadAsStringAsync();
        Assert.Contains("Сохранено", page);
        var mss = new ServiceCollection().AddLogging().AddMssServiceClient(new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string> { ["MssServiceConfig:Url"] = f.Outside.Urls.First() + "/mss", ["MssServiceConfig:LicenseKey"] = "key" }).Build())
            .BuildServiceProvider().GetRequiredService<IMssServiceClient>();
        var arendator = await mss.GetArendatorInfoBySnils("12345678901");
        Assert.Equal(("+7(900)111-11-11", "new@example.ru"), (arendator.Phone, arendator.Email));
    }

    [Fact]
    public async Task ContractsListFiltersPagesAndRemembersTenant()
    {
        var client = (await f.SignInEsiaAsync("1000001")).Client;
        var page = await client.GetStringAsync("/mss/contracts?arendatorId=102");
        Assert.Contains("ООО «Ромашка»</h1>", page);
        // Page one shows 10 of Ромашка's contracts and links to page 2, which holds the remaining
        // 3.
        Assert.Equal(10, Rows(page));
        Assert.Contains("href=\"/mss/contracts?page=2\"", page);
        Assert.Contains("<option value=\"Купля-продажа с рассрочкой\">", page);
        Assert.Contains("<option value=\"Завершён\">", page);

        // The cookie keeps the tenant; the pager links keep the number filter.
        Assert.Equal(3, Rows(await client.GetStringAsync("/mss/contracts?page=2")));
        // Number=0 still gives three rows on page 2, and the pager links carry the filter forward.
        page = await client.GetStringAsync("/mss/contracts?Options.Number=0");
        Assert.Contains("?Options.Number=0&amp;page=2", page);
        Assert.Equal(3, Rows(await client.GetStringAsync("/mss/contracts?Options.Number=0&page=2")));
        // The number М-01 matches four contracts. A quoted number must match whole: "01-00301/18"
        // finds one row, "01-00301" finds none, and a lone quote finds none.
        Assert.Equal(4, Rows(await client.GetStringAsync("/mss/contracts?Options.Number=М-01")));
        Assert.Equal(1, Rows(await client.GetStringAsync("/mss/contracts?Options.Number=%2201-00301/18%22")));
        Assert.Equal(0, Rows(await client.GetStringAsync("/mss/contracts?Options.Number=%2201-00301%22")));
        Assert.Equal(0, Rows(await client.GetStringAsync("/mss/contracts?Options.Number=%22")));
        // The type and status filters combine: land lease contracts that are in force number two.
        Assert.Equal(2, Rows(await client.GetStringAsync("/mss/contracts?Options.Type=Аренда земельного участка&Options.Status=Действует")));
        // Choosing 101 replaces the remembered tenant, so the bare URL that follows shows 101 as
        // well.
        Assert.Contains("ИП Иванов И. И.</h1>", await client.GetStringAsync("/mss/contracts?arendatorId=101"));
        Assert.Contains("ИП Иванов И. И.</h1>", await client.GetStringAsync("/mss/contracts"));
    }

    [Fact]
    public async Task DetailAndBillsAreTheTenantsOwn()
    {
        var client = (await f.SignInEsiaAsync("1000001")).Client;
        var page = await client.GetStringAsync("/mss/Contracts/Detail/10002?arendatorId=101");
        Assert.Contains("Договор № 01-00123/21", page);
        Assert.Contains("Платёжное поручение № 15", page);
        // Contract 20001 is not one of tenant 101's, so both its detail page and its bill say it
        // is not found.
        Assert.Contains("Контракт не найден", await client.GetStringAsync("/mss/Contracts/Detail/20001?arendatorId=101"));
        Assert.Contains("Контракт не найден", await client.GetStringAsync("/mss/Contracts/PrintBill/20001?arendatorId=101"));

        // The bill for 10002 has a rent block and a penalty block; contract 10003 gets no bill
        // block at all.
        page = await client.GetStringAsync("/mss/Contracts/PrintBill/10002?arendatorId=101");
        Assert.Contains("Реквизиты АРЕНДНАЯ ПЛАТА по договору № 01-00123/21", page);
        Assert.Contains("Реквизиты ПЕНИ по договору", page);
        Assert.Contains("<td class=\"sum\">1200.5</td>", page);
        Assert.Contains("УФК по г. Москве (ДГИ)", page);
        page = await client.GetStringAsync("/mss/Contracts/PrintBill/10003?arendatorId=101");
        Assert.DoesNotContain("class=\"bill\"", page);
    }

    [Fact]
    public async Task NotificationsFilterByTitleAndPage()
    {
        var client = (await f.SignInEsiaAsync("1000001")).Client;
        var page = await client.GetStringAsync("/mss/notifications?arendatorId=102");
        // Ромашка has 12 notifications: 10 rows on page one and 2 on page two.
        Assert.Equal(10, Regex.Matches(page, "<tr><td>").Count);
        Assert.Contains("href=\"/mss/notifications?page=2\"", page);
        Assert.Equal(2, Regex.Matches(await client.GetStringAsync("/mss/notifications?page=2"), "<tr><td>").Count);
        page = await client.GetStringAsync("/mss/notifications?Options.Title=Изменение");
        Assert.NotEmpty(Regex.Matches(page, "<tr><td>"));
        // The Title filter keeps the notifications whose title, the second cell, starts with the
        // given word.
        Assert.All(Regex.Matches(page, "<tr><td>[^<]*</td><td>([^<]*)</td>"), m => Assert.StartsWith("Изменение", m.Groups[1].Value));
    }

    [Fact]
    public async Task ErrorsAndDisabledPages()
    {
        var anonymous = f.Client();
        // Anonymous requests are redirected to the login page. The admin, signed in without ESIA,
        // has no tenant, and each page says so.
        Assert.StartsWith("/Login", ProgramFixture.PathOf((await anonymous.GetAsync("/mss/contracts")).Headers.Location));
        var admin = await f.SignInAdminAsync();
        foreach (var path in new[] { "/mss/Profile", "/mss/contracts", "/mss/notifications", "/mss/Contracts/Detail/10002" })
            Assert.Contains("Арендатор не найден", await admin.GetStringAsync(path));

        // MSS unreachable: the exception page; pages switched off are refused before calling it.
        var site = f.NewSite(("OrchardCore:MssServiceConfig:Url", "http://127.0.0.1:1/mss"),
            ("OrchardCore:MssServiceConfig:PrintBillDisable", "true"), ("OrchardCore:MssServiceConfig:NotificationsDisable", "true"));
        var client = (await f.SignInEsiaAsync("1000001", site)).Client;
        // The contracts page is not switched off, so it calls the MSS and ends in the site's error
        // page with status 500.
        var response = await client.GetAsync("/mss/contracts");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("<h1>Ошибка</h1>", await response.Content.ReadAsStringAsync());
        foreach (var path in new[] { "/mss/Contracts/PrintBill/10002?arendatorId=101", "/mss/notifications" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(path)).StatusCode);
        }
    }

    [Fact]
    public async Task HasContractsRuleAndFioClaim()
    {
        // The rules page shows each condition's result and the FIO claim of the current user.
        async Task<string> Rules(HttpClient client) => await client.GetStringAsync("/Admin/Rules");

        // User 1000001 meets HasContracts. User 1000002 does not, though its FIO claim is shown;
        // an anonymous visitor does not meet it either, and the admin's FIO is empty.
        var page = await Rules((await f.SignInEsiaAsync("1000001")).Client);
        Assert.Contains("HasContractsCondition: <span class=\"holds\">выполняется", page);
        Assert.Contains("<h4>Есть договоры</h4>", page);
        Assert.Contains("У пользователя есть действующий договор аренды", page);
        Assert.Contains("Условие не имеет настроек", page);
        page = await Rules((await f.SignInEsiaAsync("1000002")).Client);
        Assert.Contains("<span class=\"fio\">Петров Пётр Петрович</span>", page);
        Assert.Contains("<span class=\"holds\">не выполняется", page);
        Assert.Contains("<span class=\"holds\">не выполняется", await Rules(f.Client()));
        Assert.Contains("<span class=\"fio\"></span>", await Rules(await f.SignInAdminAsync()));
    }
}
