/*
 * Registers the MSS module: the service client bound to the tenant's configuration, the MSS
 * service, the HasContracts rule and a provider of user claims. It also adds an exception handler
 * and a route for the module's controllers.
 */
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Modules.Mss.Drivers;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.Environment.Shell.Configuration;
using OrchardCore.Modules;
using OrchardCore.Rules;
using OrchardCore.Users.Services;

namespace Allabex.Orchard.Modules.Mss;

public class Startup : StartupBase
{
    private readonly IShellConfiguration _configuration;

    public Startup(IShellConfiguration configuration)
    {
        _configuration = configuration;
    }

    public override void ConfigureServices(IServiceCollection services)
    {
        // The shell configuration is passed in, so the MssServiceConfig section is read from the
        // tenant's settings.
        services.AddMssServiceClient(_configuration);
        services.AddScoped<IMssService, MssService>();
        // Registers the condition, its evaluator and its editor driver together, so the rule can
        // be added in the rules editor.
        services.AddRule<HasContractsCondition, HasContractsConditionEvaluator, HasContractsConditionDisplayDriver>();
        services.AddScoped<IUserClaimsProvider, UserProfileClaimsProvider>();
    }

    public override void Configure(IApplicationBuilder app, IEndpointRouteBuilder routes, IServiceProvider serviceProvider)
    {
        // Unhandled exceptions on this tenant's pipeline are re-executed as a request to
        // /mss/Error.
        app.UseExceptionHandler("/mss/Error");
        // "mss/Notifications" reaches the Index action of NotificationsController, and
        // "mss/Contracts/View/5" reaches View with id 5.
        routes.MapControllerRoute("Mss", "mss/{controller}/{action=Index}/{id?}");
    }
}
