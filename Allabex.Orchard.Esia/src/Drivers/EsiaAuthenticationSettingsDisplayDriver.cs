/*
 * Builds and saves the ESIA authentication section of the site settings editor, and shows it only
 * to users who hold the ManageEsiaAuthentication permission. EditAsync fills a view model from the
 * stored settings and places it in the "Allabex.Orchard.EsiaAuthentication" group. UpdateAsync
 * binds the posted form back onto the settings, but only for that group. After a valid save the
 * tenant's shell context is released so that it is rebuilt with the new values, and the editor is
 * then rendered again through EditAsync.
 */
using Allabex.Orchard.Esia.Settings;
using Allabex.Orchard.Esia.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using OrchardCore.DisplayManagement.Entities;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Environment.Shell;
using OrchardCore.Settings;
using System.Threading.Tasks;

namespace Allabex.Orchard.Esia.Drivers;

public class EsiaAuthenticationSettingsDisplayDriver : SectionDisplayDriver<ISite, EsiaAuthenticationSettings>
{
    private readonly IAuthorizationService _authorizationService;
    private readonly IDataProtectionProvider _dataProtectionProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IShellHost _shellHost;
    private readonly ShellSettings _shellSettings;
    private readonly ILogger _logger;

    public EsiaAuthenticationSettingsDisplayDriver(
        IAuthorizationService authorizationService,
        IDataProtectionProvider dataProtectionProvider,
        IHttpContextAccessor httpContextAccessor,
        IShellHost shellHost,
        ShellSettings shellSettings,
        ILogger<EsiaAuthenticationSettingsDisplayDriver> logger)
    {
        _authorizationService = authorizationService;
        _dataProtectionProvider = dataProtectionProvider;
        _httpContextAccessor = httpContextAccessor;
        _shellHost = shellHost;
        _shellSettings = shellSettings;
        _logger = logger;
    }

    public override async Task<IDisplayResult> EditAsync(EsiaAuthenticationSettings settings, BuildEditorContext context)
    {
        var user = _httpContextAccessor.HttpContext?.User;
        if (!await _authorizationService.AuthorizeAsync(user, Permissions.ManageEsiaAuthentication))
        {
            // Returning null contributes no shape, so a user without the permission sees no
            // section at all.
            return null;
        }

        return Initialize<EsiaAuthenticationSettingsViewModel>("EsiaAuthenticationSettings_Edit", model =>
        {
            model.Mnemonic = settings.Mnemonic;
            model.CertificateThumbprint = settings.CertificateThumbprint;
            model.Scope = settings.Scope;
            model.TestMode = settings.TestMode;
            // The callback field is filled only when a path is set; otherwise it keeps the view
            // model's default.
            if(settings.CallbackPath.HasValue)
                model.CallbackUrl = settings.CallbackPath.Value;
        }).Location("Content:5").OnGroup("Allabex.Orchard.EsiaAuthentication");
    }

    public override async Task<IDisplayResult> UpdateAsync(EsiaAuthenticationSettings settings, BuildEditorContext context)
    {
        // Posts for other settings groups skip binding and fall straight through to EditAsync.
        if (context.GroupId == "Allabex.Orchard.EsiaAuthentication")
        {
            var user = _httpContextAccessor.HttpContext?.User;
            if (!await _authorizationService.AuthorizeAsync(user, Permissions.ManageEsiaAuthentication))
            {
                return null;
            }

            var model = new EsiaAuthenticationSettingsViewModel();
            // Form values are bound under this driver's Prefix; success is judged from ModelState
            // below, not from the returned flag.
            await context.Updater.TryUpdateModelAsync(model, Prefix);
            if (context.Updater.ModelState.IsValid)
            {
                settings.Mnemonic = model.Mnemonic;
                settings.CertificateThumbprint = model.CertificateThumbprint;
                settings.Scope = model.Scope;
                settings.TestMode = model.TestMode;
                settings.CallbackPath = model.CallbackUrl;

                // This runs only when every field bound validly, and the released tenant context
                // is rebuilt from the updated settings.
                await _shellHost.ReleaseShellContextAsync(_shellSettings, true);
            }
        }

        // The editor is rendered again in both branches, which repeats the permission check.
        return await EditAsync(settings, context);
    }
}
