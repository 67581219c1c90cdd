using Allabex.Orchard.Libs.EgrulServiceClient;
using Allabex.Orchard.Libs.EgrulServiceClient.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OrchardCore.Environment.Shell.Configuration;
using Xunit;

namespace Tests;

/// <summary>The EGRUL client through Composer.AddEgrulServiceClient against the stand-in on 127.0.0.1.</summary>
public class EgrulTests : IAsyncLifetime
{
    private WebApplication app;
    private int sent;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port. After StartAsync, app.Urls holds the address
        // actually bound, and Resolve builds its settings from it.
        app = OutsideServices.Program.Create("--urls", "http://127.0.0.1:0");
        app.Use((context, next) =>
        {
            // Interlocked is used because requests run on pool threads while the test reads the
            // count.
            if (context.Request.Path.StartsWithSegments("/egrul")) Interlocked.Increment(ref sent);
            return next(context);
        });
        await app.StartAsync();
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    private IEgrulService Resolve(string path = "/egrul", string licenseKey = "test-key")
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["EgrulServiceConfig:Url"] = app.Urls.First() + path,
            ["EgrulServiceConfig:LicenseKey"] = licenseKey,
        }).Build();
        // Each call builds a separate service provider, so a result shared by two Resolve calls
        // must be cached beyond a single provider.
        return new ServiceCollection().AddEgrulServiceClient(new ShellConfiguration(configuration))
            .BuildServiceProvider().GetRequiredService<IEgrulService>();
    }

    [Fact]
    public async Task LooksUpByInnAndOgrnOnceEach()
    {
        var egrul = Resolve();

        var byInn = await egrul.GetOrgInfoByInnAsync("7701000001");
        var byOgrn = await egrul.GetOrgInfoByOgrnAsync("1027700000002");
        // A second lookup of the same INN, made through a new provider, returns the same object
        // and sends nothing. The count of 2 (one INN lookup, one OGRN lookup) confirms this.
        Assert.Same(byInn, await Resolve().GetOrgInfoByInnAsync("7701000001"));

        Assert.Equal(("Общество с ограниченной ответственностью «Ромашка»", "ООО «Ромашка»", "1027700000001", "7701000001", "770101001"),
            (byInn.Name, byInn.ShortName, byInn.Ogrn, byInn.Inn, byInn.Cpp));
        Assert.Equal(("АО «Василёк»", "7701000002", "770101002"), (byOgrn.ShortName, byOgrn.Inn, byOgrn.Cpp));
        Assert.Equal(2, sent);

        // A sole trader has no KPP: its cell is null.
        var trader = await egrul.GetOrgInfoByOgrnAsync("304770000000011");
        Assert.Equal(("ИП Иванов И. И.", null), (trader.ShortName, trader.Cpp));
    }

    [Fact]
    public async Task UnknownCodeThrowsAndIsNotCached()
    {
        var egrul = Resolve();

        for (var i = 0; i < 2; i++)
        {
            // Both attempts throw and both reach the service, giving a count of 2, so a failed
            // lookup is not cached.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => egrul.GetOrgInfoByOgrnAsync("1027799999999"));
            Assert.Equal("Нет строк в таблице", error.Message);
        }
        Assert.Equal(2, sent);
    }

    [Fact]
    public void BlankSettingsThrowOnResolve() =>
        Assert.Throws<OptionsValidationException>(() => Resolve(licenseKey: " "));

    [Fact]
    public Task FailedAnswerThrows() =>
        Assert.ThrowsAsync<HttpRequestException>(() => Resolve("/not-served").GetOrgInfoByInnAsync("7701000004"));
}
