// Stand-in for OrchardCore's shell configuration: the tenant's settings as an IConfiguration.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace OrchardCore.Environment.Shell.Configuration;

public interface IShellConfiguration : IConfiguration
{
}

/// <summary>Stand-in: the host's configuration seen as the shell's.</summary>
public class ShellConfiguration : IShellConfiguration
{
    private readonly IConfiguration _configuration;

    public ShellConfiguration(IConfiguration configuration) => _configuration = configuration;

    public string this[string key] { get => _configuration[key]; set => _configuration[key] = value; }
    public IEnumerable<IConfigurationSection> GetChildren() => _configuration.GetChildren();
    public IChangeToken GetReloadToken() => _configuration.GetReloadToken();
    public IConfigurationSection GetSection(string key) => _configuration.GetSection(key);
}
