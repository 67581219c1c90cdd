/*
 * Console example that prints an organisation found in EGRUL by INN or OGRN, using the settings
 * from appsettings.json.
 */
using Allabex.Orchard.Libs.EgrulServiceClient;
using Allabex.Orchard.Libs.EgrulServiceClient.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.Environment.Shell.Configuration;

namespace Example;

public static class Egrul
{
    /// <summary>Prints the organisation found by INN (10 digits) or OGRN (13 digits).</summary>
    public static async Task Run(string arg)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
        // The client's registration takes an IShellConfiguration, so the plain configuration is
        // wrapped in ShellConfiguration.
        var egrul = new ServiceCollection().AddEgrulServiceClient(new ShellConfiguration(configuration))
            .BuildServiceProvider().GetRequiredService<IEgrulService>();

        // Only a length of 13 selects the OGRN lookup; any other length, a 12-digit INN included,
        // goes to the INN lookup.
        var org = arg.Length == 13 ? await egrul.GetOrgInfoByOgrnAsync(arg) : await egrul.GetOrgInfoByInnAsync(arg);
        Console.WriteLine($"{org.ShortName} ({org.Name}): ОГРН {org.Ogrn}, ИНН {org.Inn}, КПП {org.Cpp}");
    }
}
