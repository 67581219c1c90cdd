// Stand-in for OrchardCore's shell configuration: the tenant's settings as an IConfiguration.
using Microsoft.Extensions.Configuration;

namespace OrchardCore.Environment.Shell.Configuration;

public interface IShellConfiguration : IConfiguration
{
}
