// Stand-in for OrchardCore's shell (tenant) types: the one tenant's settings, its state and the host
// that rebuilds its services after a release.
namespace OrchardCore.Environment.Shell.Models
{
    public enum TenantState
    {
        Uninitialized,
        Initializing,
        Running,
        Disabled,
        Invalid
    }
}

namespace OrchardCore.Environment.Shell
{
    using OrchardCore.Environment.Shell.Models;

    public class ShellSettings
    {
        public string Name { get; set; } = "Default";

        public TenantState State { get; set; } = TenantState.Running;
    }

    public interface IShellHost
    {
        /// <summary>The tenant's services and pipeline are built anew for the next request.</summary>
        Task ReleaseShellContextAsync(ShellSettings settings, bool eventSource = true);
    }
}
