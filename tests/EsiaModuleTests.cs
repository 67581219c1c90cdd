using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Allabex.Cryptography.Exceptions;
using Allabex.Orchard.Esia;
using Allabex.Orchard.Esia.Configuration;
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Esia.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OrchardCore.Entities;
using OrchardCore.Environment.Shell;
using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;
using OrchardCore.Users.Models;
using OrchardCore.Users.Services;
using Xunit;

namespace Tests;

[Collection("Program")]
public class EsiaModuleTests
{
    /// <summary>
    /// Must name a certificate with a private key that EsiaSignService can find, since SignText is
    /// expected to sign with it. The same value is saved as the module's certificate thumbprint.
    /// </summary>
    private const string Thumbprint = "83EBCDB0F680EEA1320A0F644547774667F2B9B4";
    private const string SettingsPage = "/Admin/Settings/Allabex.Orchard.EsiaAuthentication";
    private readonly ProgramFixture _program;

    public EsiaModuleTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Finds the user by the external login Esia plus the oid. The test relies on getting the very
    /// object the store holds, so later reads of it show changes the site makes.
    /// </summary>
    private async Task<User> EsiaUserAsync(string oid)
        => (User)await _program.Factory.Services.GetRequiredService<UserStore>().FindByLoginAsync("Esia", oid, default);

    [Fact]
    public async Task SignInWithEsia_FillsTheProfile_ReusesTheUser_AndRefreshesAnEditedProfile()
    {
        // The profile form shows FIO, SNILS, INN and the OGRNs of the organisations joined by a
        // comma, all taken from ESIA at sign-in.
        var (client, page) = await _program.SignInEsiaAsync("1000001");
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("value=\"Иванов Иван Иванович\"", html);
        Assert.Contains("value=\"123-456-789 01\"", html);
        Assert.Contains("value=\"771234567890\"", html);
        Assert.Contains("value=\"1027700000001,1027700000002\"", html);
        var user = await EsiaUserAsync("1000001");
        Assert.Equal("ivanov@example.ru", user.Email);
        var signedInAt = user.As<EsiaUserProfile>().UpdatedAt;

        // A second sign-in with unchanged ESIA data keeps the same user object and leaves
        // UpdatedAt as it was.
        await _program.SignInEsiaAsync("1000001");
        Assert.Same(user, await EsiaUserAsync("1000001"));
        Assert.Equal(signedInAt, user.As<EsiaUserProfile>().UpdatedAt);

        // Saving the profile form changes all four fields and moves UpdatedAt forward.
        await ProgramFixture.PostFormAsync(client, "/Profile", "/Profile", ("EsiaUserProfile.FIO", "Иванов И. И."),
            ("EsiaUserProfile.SNILS", "1"), ("EsiaUserProfile.INN", "2"), ("EsiaUserProfile.OGRNS", "3"));
        var edited = user.As<EsiaUserProfile>();
        Assert.Equal(("Иванов И. И.", "1", "2", "3"), (edited.FIO, edited.SNILS, edited.INN, edited.OGRNS));
        Assert.True(edited.UpdatedAt > signedInAt);

        // The next sign-in writes ESIA's FIO back over the edit and moves UpdatedAt again, so hand
        // edits do not survive a sign-in.
        await _program.SignInEsiaAsync("1000001");
        var refreshed = user.As<EsiaUserProfile>();
        Assert.Equal("Иванов Иван Иванович", refreshed.FIO);
        Assert.True(refreshed.UpdatedAt > edited.UpdatedAt);
    }

    [Fact]
    public async Task SignInWithEsia_OnlyActiveChiefOrAdminOrganisations_AndUntrustedRefused()
    {
        // User 1000002 gets an empty OGRNS field: none of its organisations passes the filter the
        // test name describes.
        var (_, page) = await _program.SignInEsiaAsync("1000002");
        Assert.Contains("id=\"EsiaUserProfile_OGRNS\" name=\"EsiaUserProfile.OGRNS\" value=\"\"", await page.Content.ReadAsStringAsync());

        // User 1000003 is refused with a server error, and no user is created for it.
        var (_, refused) = await _program.SignInEsiaAsync("1000003");
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Null(await EsiaUserAsync("1000003"));

        // The ESIA answer is brought back by a fresh client instead of the one that began sign-in.
        // That fails too, and the first client returned gets a redirect from /Profile instead of
        // the page.
        var (other, foreign) = await _program.SignInEsiaAsync("1000002", returning: _program.Client());
        Assert.Equal(HttpStatusCode.InternalServerError, foreign.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await other.GetAsync("/Profile")).StatusCode);
    }

    [Fact]
    public async Task Settings_RecipeAndAdminPage_TakeEffectWithoutRestart_AndOnlyForTheirPermission()
    {
        var (services, _) = await _program.Factory.Services.GetRequiredService<ShellHost>().GetShellAsync();
        using (var scope = services.CreateScope())
        {
            // Every recipe step handler receives the step. The one that takes
            // esiaauthenticationSettings stores Mnemonic and Scope and leaves the thumbprint null,
            // as the check below shows.
            foreach (var handler in scope.ServiceProvider.GetServices<IRecipeStepHandler>())
            {
                await handler.ExecuteAsync(new RecipeExecutionContext
                {
                    Name = "esiaauthenticationSettings", Step = JObject.Parse("{ \"Mnemonic\": \"FROM-RECIPE\", \"Scope\": \"usr_org\" }")
                });
            }
            var settings = await scope.ServiceProvider.GetRequiredService<IEsiaAuthenticationService>().LoadSettingsAsync();
            Assert.Equal(("FROM-RECIPE", null), (settings.Mnemonic, settings.CertificateThumbprint));
        }
        // After the shell context is released, the next request runs on a rebuilt shell. With the
        // recipe's settings, which have no thumbprint, the login page shows no Госуслуги entry.
        await services.GetRequiredService<IShellHost>().ReleaseShellContextAsync(services.GetRequiredService<ShellSettings>());
        Assert.DoesNotContain("Госуслуги", await _program.Client().GetStringAsync("/Login"));

        var admin = await _program.SignInAdminAsync();
        Assert.Contains("value=\"FROM-RECIPE\"", await admin.GetStringAsync(SettingsPage));
        // An empty mnemonic is refused with the page's validation message.
        var refused = await ProgramFixture.PostFormAsync(admin, SettingsPage, SettingsPage, ("EsiaAuthenticationSettings.Mnemonic", ""),
            ("EsiaAuthenticationSettings.CertificateThumbprint", Thumbprint));
        Assert.Contains("Не указана мнемоника информационной системы", await refused.Content.ReadAsStringAsync());
        // The admin's valid save shows on the login page at once, with no shell release in
        // between.
        await ProgramFixture.PostFormAsync(admin, SettingsPage, SettingsPage, ("EsiaAuthenticationSettings.Mnemonic", "ALLABEX"),
            ("EsiaAuthenticationSettings.CertificateThumbprint", Thumbprint), ("EsiaAuthenticationSettings.Scope", "usr_org"));
        Assert.Contains("value=\"ALLABEX\"", await admin.GetStringAsync(SettingsPage));
        Assert.Contains("Госуслуги", await _program.Client().GetStringAsync("/Login"));

        // An ESIA user lacks the settings permission: the page shows them no Mnemonic field, and
        // their post leaves ALLABEX in place.
        var (user, _) = await _program.SignInEsiaAsync("1000002");
        Assert.DoesNotContain("Mnemonic", await user.GetStringAsync(SettingsPage));
        await ProgramFixture.PostFormAsync(user, SettingsPage, SettingsPage, ("EsiaAuthenticationSettings.Mnemonic", "BY-USER"),
            ("EsiaAuthenticationSettings.CertificateThumbprint", Thumbprint));
        Assert.Contains("value=\"ALLABEX\"", await admin.GetStringAsync(SettingsPage));
    }

    [Fact]
    public void EsiaOptions_ValidateWithoutAClientSecret_ButNotWithoutAClientId()
    {
        // Validate passes with only ClientId and SignInScheme set, but an empty ClientId throws
        // ArgumentException.
        new EsiaOptions { ClientId = "ALLABEX", SignInScheme = "External" }.Validate("Esia");
        Assert.Throws<ArgumentException>(() => new EsiaOptions { ClientId = "", SignInScheme = "External" }.Validate("Esia"));
    }

    [Fact]
    public void SignText_GivesADetachedSignatureOfTheText_AndAnUnknownThumbprintThrows()
    {
        // SignText returns a base64url detached CMS signature. Decoding it against the UTF-8 text
        // and checking the signature alone, without the chain, ties the signature to both the text
        // and this certificate, because CheckSignature throws if either is wrong.
        var signature = new EsiaSignService().SignText(Thumbprint, "scope2026client");
        var signedCms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes("scope2026client")), true);
        signedCms.Decode(Utils.Base64UrlDecode(signature));
        signedCms.CheckSignature(true);
        Assert.Equal(Thumbprint, signedCms.SignerInfos[0].Certificate.Thumbprint);

        // The exception's message must carry the thumbprint that was searched for.
        var notFound = Assert.Throws<CertificateNotFoundException>(() => new EsiaSignService().SignText("AB12", "text"));
        Assert.Contains("AB12", notFound.Message);
    }
}
