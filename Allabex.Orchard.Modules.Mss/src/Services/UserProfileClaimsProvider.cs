/*
 * Adds a "fio" claim to each claims identity built for a user, taken from the FIO in the user's
 * ESIA profile, with an empty string when FIO is null.
 */
using System.Security.Claims;
using OrchardCore.Users;
using OrchardCore.Users.Models;
using OrchardCore.Users.Services;
using Allabex.Orchard.Esia.Models;
using OrchardCore.Entities;

namespace Allabex.Orchard.Modules.Mss.Services;

internal class UserProfileClaimsProvider : IUserClaimsProvider
{
    public Task GenerateAsync(IUser user, ClaimsIdentity claims)
    {
        var esiaUserProfile = (user as User).As<EsiaUserProfile>();
        claims.AddClaim(new Claim("fio", esiaUserProfile.FIO ?? ""));
        return Task.FromResult(claims);
    }
}
