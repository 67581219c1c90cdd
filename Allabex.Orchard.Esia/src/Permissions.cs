/*
 * Declares the two ESIA permissions and grants both to the Administrator role and only the
 * own-profile permission to Authenticated users.
 */
using OrchardCore.Security.Permissions;

namespace Allabex.Orchard.Esia;

public class Permissions : IPermissionProvider
{
    public static readonly Permission ManageEsiaAuthentication = new("ManageEsiaAuthentication", "Управление настройками входа через ЕСИА");

    public static readonly Permission ManageOwnEsiaUserProfile = new("ManageOwnEsiaUserProfile", "Изменение своего профиля ЕСИА");

    /// <summary>
    /// Both permissions are listed so that they appear in the role editor.
    /// </summary>
    public Task<IEnumerable<Permission>> GetPermissionsAsync()
        => Task.FromResult<IEnumerable<Permission>>(new[] { ManageEsiaAuthentication, ManageOwnEsiaUserProfile });

    public IEnumerable<PermissionStereotype> GetDefaultStereotypes() => new[]
    {
        new PermissionStereotype { Name = "Administrator", Permissions = new[] { ManageEsiaAuthentication, ManageOwnEsiaUserProfile } },
        new PermissionStereotype { Name = "Authenticated", Permissions = new[] { ManageOwnEsiaUserProfile } },
    };
}
