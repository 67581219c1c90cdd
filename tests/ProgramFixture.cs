using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Tests;

/// <summary>
/// The program as the README starts it: the outside services' stand-in on 127.0.0.1 and the web
/// program in-process, with its site data in a folder of its own.
/// </summary>
public sealed class ProgramFixture : IAsyncLifetime
{
    public WebApplication Outside { get; private set; }
    public WebApplicationFactory<Program> Factory { get; private set; }
    private readonly List<WebApplicationFactory<Program>> _sites = new();

    public async Task InitializeAsync()
    {
        Outside = OutsideServices.Program.Create("--urls", "http://127.0.0.1:0");
        await Outside.StartAsync();
        Factory = NewSite();
    }

    public async Task DisposeAsync()
    {
        _sites.ForEach(s => s.Dispose());
        await Outside.DisposeAsync();
    }

    /// <summary>A program with its own site data, its services pointed at the stand-in, then the given settings.</summary>
    public WebApplicationFactory<Program> NewSite(params (string Key, string Value)[] settings)
    {
        var url = Outside.Urls.First();
        var site = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in new[]
                     {
                         ("OrchardCore:AppDataPath", Directory.CreateTempSubdirectory().FullName), ("OrchardCore:BaseUrl", "http://localhost"),
                         ("OrchardCore:EsiaUrl", url), ("OrchardCore:MssServiceConfig:Url", url + "/mss"), ("OrchardCore:EgrulServiceConfig:Url", url + "/egrul")
                     }.Concat(settings))
            {
                builder.UseSetting(key, value);
            }
        });
        _sites.Add(site);
        return site;
    }

    public HttpClient Client(WebApplicationFactory<Program> site = null)
        => (site ?? Factory).CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("https://localhost") });

    public static string PathOf(Uri uri) => uri.IsAbsoluteUri ? uri.PathAndQuery : uri.OriginalString;

    public static FormUrlEncodedContent Form(params (string, string)[] fields) => new(fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2)));

    public static string Token(string html) => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>Posts a form of the page to action, with the page's antiforgery token.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string page, string action, params (string, string)[] fields)
    {
        var token = Token(await client.GetStringAsync(page));
        return await client.PostAsync(action, Form(fields.Append(("__RequestVerificationToken", token)).ToArray()));
    }

    public async Task<HttpClient> SignInAdminAsync()
    {
        var client = Client();
        await PostFormAsync(client, "/Login", "/Login", ("userName", "admin"), ("password", "Admin-1234"));
        return client;
    }

    /// <summary>Signs in with Госуслуги as the stand-in's person; returns the client (or the returning one, which comes back instead) and the program's last answer.</summary>
    public async Task<(HttpClient Client, HttpResponseMessage Response)> SignInEsiaAsync(string person, WebApplicationFactory<Program> site = null, HttpClient returning = null)
    {
        var client = Client(site);
        var challenge = await PostFormAsync(client, "/Login", "/ExternalLogin", ("provider", "Esia"), ("returnUrl", "/Profile"));
        using var esia = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = (await esia.GetAsync(challenge.Headers.Location + "&person=" + person)).Headers.Location;
        client = returning ?? client;
        var response = await client.GetAsync(back.PathAndQuery);
        while (response.StatusCode == HttpStatusCode.Redirect && response.Headers.Location.OriginalString.StartsWith('/'))
        {
            response = await client.GetAsync(response.Headers.Location);
        }
        return (client, response);
    }
}

[CollectionDefinition("Program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}
