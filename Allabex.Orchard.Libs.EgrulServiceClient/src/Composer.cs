/*
 * Registers the organization lookup with the container by binding its options, adding the typed
 * HTTP client, and adding the caching service that calls that client.
 */
using Allabex.Orchard.Libs.EgrulServiceClient.Services;
using Allabex.Orchard.Modules.Mss.Options;
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.Environment.Shell.Configuration;

namespace Allabex.Orchard.Libs.EgrulServiceClient
{
    public static class Composer
    {
        public static IServiceCollection AddEgrulServiceClient(
            this IServiceCollection services,
            IShellConfiguration configuration)
        {
            // Binds the shell's "EgrulServiceConfig" section; the client's constructor rejects a
            // blank Url or LicenseKey.
            services.Configure<EgrulServiceConfig>(configuration.GetSection("EgrulServiceConfig"));

            services.AddHttpClient<IOrgInfoHttpClient, OrgInfoHttpClient>();

            services.AddScoped<IEgrulService, EgrulService>();
            return services;
        }
    }
}
