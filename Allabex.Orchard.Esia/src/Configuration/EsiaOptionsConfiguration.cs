/*
 * Derives the ESIA scheme and its options from the tenant's stored ESIA settings and site
 * settings. Configure for AuthenticationOptions registers the scheme only when the settings load
 * and pass validation. The named Configure fills EsiaOptions for that scheme. Both block
 * synchronously on the async settings lookup, which returns null whenever validation reports a
 * failure.
 */
using System.ComponentModel.DataAnnotations;
using Allabex.Orchard.Esia.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OrchardCore.Environment.Shell;
using OrchardCore.Environment.Shell.Models;
using OrchardCore.Settings;

namespace Allabex.Orchard.Esia.Configuration;

public class EsiaOptionsConfiguration : IConfigureOptions<AuthenticationOptions>, IConfigureNamedOptions<EsiaOptions>
{
    private readonly IDataProtectionProvider _dataProtectionProvider;
    private readonly IEsiaAuthenticationService _esiaAuthenticationService;
    private readonly ILogger _logger;
    private readonly ISiteService _siteService;
    private readonly ShellSettings _shellSettings;

    public EsiaOptionsConfiguration(
        IEsiaAuthenticationService esiaAuthenticationService,
        IDataProtectionProvider dataProtectionProvider,
        ShellSettings shellSettings,
        ILogger<EsiaOptionsConfiguration> logger,
        ISiteService siteService)
    {
        _esiaAuthenticationService = esiaAuthenticationService;
        _dataProtectionProvider = dataProtectionProvider;
        _shellSettings = shellSettings;
        _logger = logger;
        _siteService = siteService;
    }

    public void Configure(AuthenticationOptions options)
    {
        var settings = GetEsiaAuthenticationSettingsAsync().GetAwaiter().GetResult();

        if (settings is null)
            return;

        // Registration is skipped if validation returns any result at all, so the scheme and its
        // handler appear only for settings that validate.
        if (_esiaAuthenticationService.ValidateSettings(settings).Any())
            return;

        options.AddScheme(EsiaDefaults.AuthenticationScheme, builder =>
        {
            builder.DisplayName = EsiaDefaults.DisplayName;
            builder.HandlerType = typeof(EsiaHandler);
        });
    }

    public void Configure(string name, EsiaOptions options)
    {
        // Only the options named for the ESIA scheme are filled; any other named EsiaOptions
        // instance is left unchanged.
        if (!string.Equals(name, EsiaDefaults.AuthenticationScheme))
            return;

        var settings = GetEsiaAuthenticationSettingsAsync().GetAwaiter().GetResult();

        if (settings is null) return;
        
        var site = _siteService.GetSiteSettingsAsync().GetAwaiter().GetResult();

        options.ClientId = settings.Mnemonic;
        // The client secret is cleared because the handler sends a signature instead;
        // EsiaOptions.Validate accepts the empty value.
        options.ClientSecret = null;
        options.CertificateThumbprint = settings.CertificateThumbprint;
        options.BaseUrl = site.BaseUrl;
        options.UsePkce = false;
        // The state is protected with an "esia" purpose. EsiaHandler protects the properties again
        // with this same format when it builds the signed token request.
        options.StateDataFormat =
            new SimpleStateDataFormat(new PropertiesSerializer(), _dataProtectionProvider.CreateProtector("esia"));

        if (settings.TestMode)
        {
            options.AuthorizationEndpoint = EsiaDefaults.TestAuthorizationEndpoint;
            options.TokenEndpoint = EsiaDefaults.TestTokenEndpoint;
            options.UserInformationEndpoint = EsiaDefaults.TestUserInformationEndpoint;
        }

        // The scopes "openid", "fullname" and "email" are always requested, plus whatever the
        // settings add, split on spaces or commas with blanks dropped. For example,
        // "usr_org,mobile" yields openid, fullname, email, usr_org and mobile.
        foreach (var scope in ("openid fullname email " + settings.Scope).Split(' ', ',').Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            options.Scope.Add(scope);
        }

        if (settings.CallbackPath.HasValue)
        {
            // A configured callback path replaces the "/signin-esia" default set in EsiaOptions.
            options.CallbackPath = settings.CallbackPath;
        }

        // SaveTokens keeps the ESIA tokens in the authentication properties after sign-in.
        options.SaveTokens = true;
    }

    /// <summary>
    /// Unnamed EsiaOptions are left as they are; all ESIA values come from the named overload.
    /// </summary>
    public void Configure(EsiaOptions options)
    {
    }

    private async Task<Settings.EsiaAuthenticationSettings> GetEsiaAuthenticationSettingsAsync()
    {
        // Settings that fail validation give null, and callers then skip configuration entirely.
        var settings = await _esiaAuthenticationService.GetSettingsAsync();

        if (_esiaAuthenticationService.ValidateSettings(settings).Any(result => result != ValidationResult.Success))
        {
            //В случае ошибки валидации плагина, нужно убедиться что блог уже инициализирован или произошла ошибка известная нам в настройках
            if (_shellSettings.State == TenantState.Running)
            {
                _logger.LogWarning("Esia Authentication is not correctly configured.");
            }

            return null;
        }

        return settings;
    }
}
