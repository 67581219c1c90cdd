// Stand-in for OrchardCore's host: AddOrchardCms() and UseOrchardCore() run one tenant ("shell") whose
// services and pipeline are built from the modules' Startup classes, and built anew for the next
// request after IShellHost.ReleaseShellContextAsync. At first start it sets the site up: base URL,
// the administrator from the settings, and the setup recipe.
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Newtonsoft.Json.Linq;
using OrchardCore.DisplayManagement;
using OrchardCore.Environment.Shell;
using OrchardCore.Environment.Shell.Configuration;
using StartupBase = OrchardCore.Modules.StartupBase;
using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;
using OrchardCore.Security.Permissions;
using OrchardCore.Settings;
using OrchardCore.Users;
using OrchardCore.Users.Models;
using OrchardCore.Users.Services;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class OrchardCoreServiceCollectionExtensions
    {
        public static IServiceCollection AddOrchardCms(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddDataProtection();
            services.AddSingleton<ShellSettings>();
            services.AddSingleton<ShellHost>();
            services.AddSingleton<IShellHost>(sp => sp.GetRequiredService<ShellHost>());
            services.AddSingleton(sp => new SiteService(ShellHost.AppDataPath(sp)));
            services.AddSingleton(sp => new UserStore(ShellHost.AppDataPath(sp)));
            return services;
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class OrchardCoreApplicationBuilderExtensions
    {
        /// <summary>Every request runs in a scope of the current shell, through the shell's pipeline.</summary>
        public static IApplicationBuilder UseOrchardCore(this IApplicationBuilder app)
        {
            var host = app.ApplicationServices.GetRequiredService<ShellHost>();
            app.Run(async context =>
            {
                var (services, pipeline) = await host.GetShellAsync();
                await using var scope = services.CreateAsyncScope();
                context.RequestServices = scope.ServiceProvider;
                await pipeline(context);
            });
            return app;
        }
    }
}

namespace OrchardCore.Environment.Shell
{
    public class ShellHost : IShellHost
    {
        private static readonly Type[] HostServices =
        {
            typeof(IConfiguration), typeof(IWebHostEnvironment), typeof(IHostEnvironment), typeof(ILoggerFactory),
            typeof(DiagnosticListener), typeof(DiagnosticSource), typeof(IHostApplicationLifetime), typeof(ObjectPoolProvider),
            typeof(IDataProtectionProvider), typeof(IHttpContextAccessor), typeof(ShellSettings), typeof(IShellHost),
        };

        private readonly IServiceProvider _root;
        private readonly SemaphoreSlim _lock = new(1, 1);
        private (IServiceProvider, RequestDelegate)? _shell;

        public ShellHost(IServiceProvider root) => _root = root;

        public static string AppDataPath(IServiceProvider services)
            => services.GetRequiredService<IConfiguration>()["OrchardCore:AppDataPath"]
               ?? Path.Combine(services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "App_Data");

        public Task ReleaseShellContextAsync(ShellSettings settings, bool eventSource = true)
        {
            // The settings and eventSource arguments are ignored and the only shell is dropped,
            // whereas OrchardCore releases the tenant that the settings name.
            _shell = null;
            return Task.CompletedTask;
        }

        public async Task<(IServiceProvider, RequestDelegate)> GetShellAsync()
        {
            await _lock.WaitAsync();
            try
            {
                return _shell ??= await BuildShellAsync();
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<(IServiceProvider, RequestDelegate)> BuildShellAsync()
        {
            var configuration = _root.GetRequiredService<IConfiguration>();
            var shellConfiguration = new ShellConfiguration(configuration.GetSection("OrchardCore"));
            var services = new ServiceCollection();
            foreach (var type in HostServices)
            {
                services.AddSingleton(type, _root.GetRequiredService(type));
            }
            services.AddSingleton<ISiteService>(_root.GetRequiredService<SiteService>());
            services.AddSingleton<IUserStore<IUser>>(_root.GetRequiredService<UserStore>());
            services.AddSingleton<IShellConfiguration>(shellConfiguration);
            services.AddLogging();
            services.AddRouting();
            var mvc = services.AddControllersWithViews();
            services.AddWebEncoders(o => o.TextEncoderSettings = new TextEncoderSettings(UnicodeRanges.All));
            services.Configure<RazorViewEngineOptions>(o => o.ViewLocationFormats.Add("/Views/{0}.cshtml"));
            services.AddAuthentication(o =>
                {
                    o.DefaultScheme = IdentityConstants.ApplicationScheme;
                    o.DefaultSignInScheme = IdentityConstants.ExternalScheme;
                })
                .AddCookie(IdentityConstants.ApplicationScheme, o =>
                {
                    o.LoginPath = "/Login";
                    o.Events.OnRedirectToAccessDenied = context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return Task.CompletedTask;
                    };
                })
                .AddCookie(IdentityConstants.ExternalScheme);
            services.AddIdentityCore<IUser>();
            services.AddScoped<IAuthorizationHandler, PermissionHandler>();
            services.AddScoped<IShapeFactory, ShapeFactory>();

            var startupServices = new ServiceCollection().AddSingleton<IShellConfiguration>(shellConfiguration).BuildServiceProvider();
            // Every non-abstract StartupBase in the application parts runs here, whereas
            // OrchardCore runs only the startups of the tenant's enabled features, ordered by
            // feature dependencies.
            var startups = mvc.PartManager.ApplicationParts.OfType<AssemblyPart>()
                .SelectMany(p => p.Types)
                .Where(t => !t.IsAbstract && typeof(StartupBase).IsAssignableFrom(t))
                .Select(t => (StartupBase)ActivatorUtilities.CreateInstance(startupServices, t))
                .OrderBy(s => s.Order)
                .ToList();
            foreach (var startup in startups)
            {
                startup.ConfigureServices(services);
            }

            var provider = services.BuildServiceProvider();
            if (!_root.GetRequiredService<SiteService>().Exists)
            {
                await SetupAsync(provider, configuration);
                return await BuildShellAsync();
            }

            var app = new ApplicationBuilder(provider);
            var routes = new ShellRouteBuilder(app);
            // As in a WebApplication, so that middleware re-executing the pipeline (exception handler) routes again.
            app.Properties["__GlobalEndpointRouteBuilder"] = routes;
            app.UseRouting();
            foreach (var startup in startups)
            {
                startup.Configure(app, routes, provider);
            }
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(r => r.MapControllers());
            return (provider, app.Build());
        }

        private async Task SetupAsync(IServiceProvider provider, IConfiguration configuration)
        {
            await using var scope = provider.CreateAsyncScope();
            var services = scope.ServiceProvider;
            var siteService = services.GetRequiredService<ISiteService>();
            var site = await siteService.LoadSiteSettingsAsync();
            site.BaseUrl = configuration["OrchardCore:BaseUrl"];
            await siteService.UpdateSiteSettingsAsync(site);

            // The administrator is created without a password, unlike in OrchardCore's setup,
            // which stores one; the login in HostController compares the password with
            // configuration instead.
            await services.GetRequiredService<UserManager<IUser>>().CreateAsync(new User
            {
                UserName = configuration["OrchardCore:Admin:UserName"],
                Email = configuration["OrchardCore:Admin:Email"],
                RoleNames = { "Administrator" },
            });

            var recipe = configuration["OrchardCore:SetupRecipe"];
            if (recipe == null)
            {
                return;
            }
            var root = services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
            var steps = JObject.Parse(await File.ReadAllTextAsync(Path.Combine(root, recipe)))["steps"] ?? new JArray();
            foreach (JObject step in steps)
            {
                foreach (var handler in services.GetServices<IRecipeStepHandler>())
                {
                    await handler.ExecuteAsync(new RecipeExecutionContext { Name = step["name"]?.ToString(), Step = step });
                }
            }
        }

        private sealed class ShellRouteBuilder : IEndpointRouteBuilder
        {
            private readonly IApplicationBuilder _app;

            public ShellRouteBuilder(IApplicationBuilder app) => _app = app;

            public IServiceProvider ServiceProvider => _app.ApplicationServices;

            public ICollection<EndpointDataSource> DataSources { get; } = new List<EndpointDataSource>();

            public IApplicationBuilder CreateApplicationBuilder() => _app.New();
        }
    }
}
