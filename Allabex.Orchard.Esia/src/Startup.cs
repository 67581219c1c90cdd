/*
 * Registers the ESIA sign-in module with Orchard: permissions, settings and signing services,
 * display drivers for the site settings and the user, a recipe step and the login handler that
 * stores the ESIA profile. It also wires EsiaOptionsConfiguration and the standard OAuth
 * post-configuration into the authentication options, so that the ESIA scheme is added and filled
 * with options. When the shell setting EsiaUrl is set, a further post-configuration moves all
 * three ESIA endpoints to that host.
 */
using Allabex.Orchard.Esia.Configuration;
using Allabex.Orchard.Esia.Drivers;
using Allabex.Orchard.Esia.Handlers;
using Allabex.Orchard.Esia.Recipes;
using Allabex.Orchard.Esia.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.Environment.Shell.Configuration;
using OrchardCore.Modules;
using OrchardCore.Recipes.Services;
using OrchardCore.Security.Permissions;
using OrchardCore.Settings;
using OrchardCore.Users.Handlers;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Esia;

public class Startup : StartupBase
{
    private readonly IShellConfiguration _configuration;

    public Startup(IShellConfiguration configuration)
    {
        _configuration = configuration;
    }

    public override void ConfigureServices(IServiceCollection services)
    {
        services.AddScoped<IPermissionProvider, Permissions>();
        // Singletons, so they must not keep per-request state; the settings service reads the site
        // settings anew on every call.
        services.AddSingleton<IEsiaAuthenticationService, EsiaAuthenticationService>();
        services.AddSingleton<IEsiaSignService, EsiaSignService>();
        services.AddScoped<IDisplayDriver<ISite>, EsiaAuthenticationSettingsDisplayDriver>();
        services.AddScoped<IDisplayDriver<User>, EsiaUserProfileDisplayDriver>();
        services.AddScoped<IRecipeStepHandler, EsiaAuthenticationSettingsStep>();
        services.AddScoped<IExternalLoginEventHandler, EsiaUserProfileLoginHandler>();

        // TryAddEnumerable skips a descriptor with the same service and implementation already
        // present, so the scheme isn't configured twice.
        services.TryAddEnumerable(new[]
        {
            ServiceDescriptor.Transient<IConfigureOptions<AuthenticationOptions>, EsiaOptionsConfiguration>(),
            ServiceDescriptor.Transient<IConfigureOptions<EsiaOptions>, EsiaOptionsConfiguration>(),
            ServiceDescriptor.Transient<IPostConfigureOptions<EsiaOptions>, OAuthPostConfigureOptions<EsiaOptions, EsiaHandler>>()
        });

        // The setting "EsiaUrl" points the ESIA endpoints at another host, e.g. a stand-in on this machine.
        var esiaUrl = _configuration["EsiaUrl"];
        // When the setting is missing or empty, the endpoints set by EsiaOptionsConfiguration stay
        // as they are.
        if (!string.IsNullOrEmpty(esiaUrl))
        {
            services.PostConfigure<EsiaOptions>(EsiaDefaults.AuthenticationScheme, options =>
            {
                options.AuthorizationEndpoint = esiaUrl.TrimEnd('/') + new Uri(options.AuthorizationEndpoint).AbsolutePath;
                options.TokenEndpoint = esiaUrl.TrimEnd('/') + new Uri(options.TokenEndpoint).AbsolutePath;
                options.UserInformationEndpoint = esiaUrl.TrimEnd('/') + new Uri(options.UserInformationEndpoint).AbsolutePath;
            });
        }
    }
}
