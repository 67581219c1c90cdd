// Stand-in for OrchardCore's permissions: a permission, the providers with their default stereotypes,
// and the check used by the modules. Administrator holds every permission; a signed-in user holds
// those of the "Authenticated" stereotype.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using OrchardCore.Security.Permissions;

namespace OrchardCore.Security.Permissions
{
    public class Permission : IAuthorizationRequirement
    {
        public Permission(string name, string description = null)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    public class PermissionStereotype
    {
        public string Name { get; set; }
        public IEnumerable<Permission> Permissions { get; set; }
    }

    public interface IPermissionProvider
    {
        Task<IEnumerable<Permission>> GetPermissionsAsync();

        IEnumerable<PermissionStereotype> GetDefaultStereotypes();
    }

    public class PermissionHandler : AuthorizationHandler<Permission>
    {
        private readonly IEnumerable<IPermissionProvider> _providers;

        public PermissionHandler(IEnumerable<IPermissionProvider> providers) => _providers = providers;

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, Permission requirement)
        {
            var user = context.User;
            // Default stereotypes are read on every check here, and there is no ImpliedBy; in
            // OrchardCore stereotypes only seed the roles, and the permissions stored on those
            // roles are checked.
            if (user?.Identity?.IsAuthenticated == true && (user.IsInRole("Administrator") || _providers
                    .SelectMany(p => p.GetDefaultStereotypes())
                    .Where(s => s.Name == "Authenticated" || user.IsInRole(s.Name))
                    .Any(s => s.Permissions.Any(p => p.Name == requirement.Name))))
            {
                context.Succeed(requirement);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AuthorizationServiceExtensions
    {
        public static async Task<bool> AuthorizeAsync(this IAuthorizationService service, ClaimsPrincipal user, Permission permission)
            => user != null && (await service.AuthorizeAsync(user, null, permission)).Succeeded;
    }
}
