/*
 * Console example that builds the MSS client from appsettings.json, finds a tenant by SNILS and
 * prints them with their contracts.
 */
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

public static class Contracts
{
    /// <summary>The tenant and contracts of a person by SNILS, from the MSS service named in appsettings.json.</summary>
    public static async Task Run(string snils)
    {
        // The file is read from the program's output folder, not the working folder, and must
        // exist.
        var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
        // Disposing the provider at the end disposes the scoped client and the HTTP services it
        // created.
        using var provider = new ServiceCollection().AddLogging().AddMssServiceClient(configuration).BuildServiceProvider();
        var client = provider.GetRequiredService<IMssServiceClient>();

        var arendator = await client.GetArendatorInfoBySnils(snils);
        // A missing tenant ends the run with a message instead of a contract lookup.
        if (arendator == null)
        {
            Console.WriteLine("Арендатор не найден");
            return;
        }
        Console.WriteLine($"{arendator.FullName} ({arendator.Type}), ИНН {arendator.Inn}, тел. {arendator.Phone}, {arendator.Email}");
        // Uses the SNILS the service returned, not the argument.
        foreach (var c in await client.GetContractsBySnils(arendator.Snils))
            Console.WriteLine($"{c.Id}  {c.Number}  от {c.Date:dd.MM.yyyy}  {c.Type}, {c.Status}; долг {c.DebtBase}, пени {c.DebtPenalties}");
    }
}
