using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Tests;

/// <summary>The MSS client, registered as the modules register it, against the MSS stand-in.</summary>
public class MssClientTests : IAsyncLifetime
{
    private WebApplication app;
    private int requests;
    private int failing;

    public async Task InitializeAsync()
    {
        app = OutsideServices.Program.Create("--urls", "http://127.0.0.1:0");
        app.Use((context, next) =>
        {
            // Every request is counted, including those answered with 503.
            Interlocked.Increment(ref requests);
            // failing is the number of requests that must still fail. With failing set to 4, the
            // next four requests decrement it to 3, 2, 1 and 0 and get 503; the fifth takes it to
            // -1 and goes through. It starts at 0, so the first request already goes through, and
            // later requests keep it negative.
            if (Interlocked.Decrement(ref failing) < 0)
                return next();
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Task.CompletedTask;
        });
        await app.StartAsync();
    }

    public Task DisposeAsync() => app.DisposeAsync().AsTask();

    private IMssServiceClient Client(string url = null, string licenseKey = "test-key") =>
        new ServiceCollection().AddLogging()
            .AddMssServiceClient(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MssServiceConfig:Url"] = url ?? app.Urls.First() + "/mss",
                ["MssServiceConfig:LicenseKey"] = licenseKey,
                ["MssServiceConfig:HttpMemoryCacheLifeTimeMinutes"] = "5"
            }).Build())
            .BuildServiceProvider().GetRequiredService<IMssServiceClient>();

    [Fact]
    public async Task ContractsAreOrderedByDateNumberAndLink()
    {
        var bySnils = await Client().GetContractsBySnils("12345678901");
        // Contracts for a SNILS come back sorted. The test fixes their ids and the second
        // contract's date and debt, and expects a null DateCancel on a contract that has not been
        // cancelled.
        Assert.Equal(new long[] { 10001, 10002, 10003 }, bySnils.Select(x => x.Id));
        Assert.Equal(new DateTime(2021, 3, 15), bySnils[1].Date);
        Assert.Equal(15000m, bySnils[1].DebtBase);
        Assert.Null(bySnils[0].DateCancel);

        var byOgrn = await Client().GetContractsByOgrn("1027700000001");
        Assert.Equal(13, byOgrn.Count);
        // All 13 contracts for the OGRN must already be in date order, and in ordinal number order
        // within a date.
        Assert.Equal(byOgrn.OrderBy(x => x.Date).ThenBy(x => x.Number, StringComparer.Ordinal).Select(x => x.Id), byOgrn.Select(x => x.Id));
        Assert.Equal(3, byOgrn.Select(x => x.Type).Distinct().Count());
        Assert.Equal("07111105011028001120", byOgrn[0].PaymentDetails.KBK);
        Assert.Empty(await Client().GetContractsBySnils("00000000000"));
    }

    [Fact]
    public async Task ArendatorTypeComesFromCorrType()
    {
        // The tenant type comes from the record. An unknown SNILS gives null rather than throwing.
        var person = await Client().GetArendatorInfoBySnils("123-456-789 01");
        Assert.Equal(ArendatorType.ФизическоеЛицоИлиИП, person.Type);
        Assert.True(person.HasActiveAgreement);
        Assert.Equal("Паспорт 4500 123456", person.IdentificationDocument);

        var organisation = await Client().GetArendatorInfoByOgrn("1027700000002");
        Assert.Equal(ArendatorType.ЮридическоеЛицо, organisation.Type);
        Assert.Equal("770101002", organisation.Kpp);
        Assert.False(organisation.HasActiveAgreement);

        Assert.Null(await Client().GetArendatorInfoBySnils("000-000-000 00"));
    }

    [Fact]
    public async Task OperationsAndNotifications()
    {
        var operations = await Client().GetContractOperations(20001);
        Assert.Equal(3, operations.Count);
        Assert.All(operations, x => Assert.Equal(20001, x.ContractId));
        Assert.Equal(12500.75m, operations[2].SumP);

        Assert.Equal(12, (await Client().GetNotificationsByOgrn("1027700000001")).Count);
        var notifications = await Client().GetNotificationsBySnils("12345678901");
        Assert.Equal(new DateTime(2024, 1, 15), notifications[0].Sended);
        Assert.Empty(await Client().GetNotificationsBySnils("98765432109"));
    }

    [Fact]
    public async Task UpdateIsKeptByTheService()
    {
        var info = new ArendatorAdditionalInfo { Phone = "+7(900)123-45-67", Email = "petrov@example.ru" };
        Assert.True(await Client().UpdateArendatorAdditionalInfoBySnils("98765432109", info));
        var petrov = await Client().GetArendatorInfoBySnils("98765432109");
        Assert.Equal((info.Phone, info.Email), (petrov.Phone, petrov.Email));

        Assert.False(await Client().UpdateArendatorAdditionalInfoByOgrn("1027700009999", info));
    }

    [Fact]
    public void BlankSettingsThrow()
    {
        // Validation fails when the client is resolved, before any request is sent.
        Assert.Throws<OptionsValidationException>(() => Client(url: " "));
        Assert.Throws<OptionsValidationException>(() => Client(licenseKey: ""));
    }

    [Fact]
    public async Task ErrorAnswerGivesEmptyResults_AndIsNotCached()
    {
        // The stand-in refuses a statement with neither SNILS nor OGRN.
        Assert.Empty(await Client().GetContractsBySnils(""));
        // An error answer gives an empty list instead of an exception.
        Assert.Empty(await Client().GetNotificationsByOgrn(""));

        var client = Client();
        // The four calls below take the four 503s. The same client then asks again and gets the
        // full data, so the empty answers were not cached.
        failing = 4;
        Assert.Empty(await client.GetContractsBySnils("12345678901"));
        Assert.Empty(await client.GetContractsByOgrn("1027700000001"));
        Assert.Empty(await client.GetNotificationsBySnils("12345678901"));
        Assert.Empty(await client.GetNotificationsByOgrn("1027700000001"));
        Assert.Equal(3, (await client.GetContractsBySnils("12345678901")).Count);
        Assert.Equal(13, (await client.GetContractsByOgrn("1027700000001")).Count);
        Assert.NotEmpty(await client.GetNotificationsBySnils("12345678901"));
        Assert.Equal(12, (await client.GetNotificationsByOgrn("1027700000001")).Count);
    }

    [Fact]
    public async Task IdenticalRequestIsSentOnce()
    {
        var client = Client();
        await client.GetArendatorInfoByOgrn("1027700000001");
        await client.GetArendatorInfoByOgrn("1027700000001");
        await client.GetContractsByOgrn("1027700000002");
        await client.GetContractsByOgrn("1027700000002");
        await client.GetContractOperations(20003);
        await client.GetContractOperations(20003);
        // Six calls on one client send three requests, because each repeat is answered from the
        // cache.
        Assert.Equal(3, requests);
    }
}
