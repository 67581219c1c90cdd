/*
 * Adds everything the MSS service client needs to a service collection in one call: options, typed
 * HTTP transport, in-memory cache and the client itself.
 */
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Allabex.Orchard.Libs.MssServiceClient;

public static class Composer
{
    public static IServiceCollection AddMssServiceClient(this IServiceCollection services, IConfiguration configuration)
    {
        // Binds the "MssServiceConfig" section; a blank Url or LicenseKey makes resolving the
        // client throw OptionsValidationException.
        services.Configure<MssServiceConfig>(configuration.GetSection("MssServiceConfig"));
        // Typed client: the HttpClient factory creates MssServiceHttpClient with its own
        // HttpClient instance.
        services.AddHttpClient<IMssServiceHttpClient, MssServiceHttpClient>();
        services.AddMemoryCache();
        // Singleton, so one cache is shared by all requests and scopes.
        services.AddSingleton<IMssServiceCache, MssServiceCache>();
        // Scoped, so a new client is made for each request scope.
        services.AddScoped<IMssServiceClient, Service.MssServiceClient>();
        return services;
    }
}
