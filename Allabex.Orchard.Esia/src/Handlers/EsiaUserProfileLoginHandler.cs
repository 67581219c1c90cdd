/*
 * Copies the ESIA name, SNILS, INN and OGRNS claims into an EsiaUserProfile stored under the
 * user's properties on every external sign-in through the ESIA scheme. It compares the new profile
 * with the stored one and rewrites the property only when they differ.
 */
using Allabex.Orchard.Esia.Configuration;
using Allabex.Orchard.Esia.Models;
using Newtonsoft.Json.Linq;
using OrchardCore.Users.Handlers;

namespace Allabex.Orchard.Esia.Handlers;

/// <summary>
/// Fills the user's ESIA profile from the claims ESIA returned at sign-in. UpdatedAt changes only when
/// the profile did.
/// </summary>
public class EsiaUserProfileLoginHandler : IExternalLoginEventHandler
{
    public Task UpdateUserAsync(UpdateUserContext context)
    {
        // Other external providers leave the ESIA profile untouched.
        if (context.LoginProvider != EsiaDefaults.AuthenticationScheme)
        {
            return Task.CompletedTask;
        }

        // Gives null when the claim is absent and the first value when ESIA sent the same type
        // more than once.
        string claim(string type) => context.ExternalClaims.FirstOrDefault(c => c.Type == type)?.Value;
        var profile = new EsiaUserProfile
        {
            FIO = claim("esia_name"),
            SNILS = claim("esia_snils"),
            INN = claim("esia_inn"),
            OGRNS = claim("esia_ogrns")
        };

        // A user without a stored profile is compared against an empty one.
        var stored = context.UserProperties[nameof(EsiaUserProfile)]?.ToObject<EsiaUserProfile>() ?? new EsiaUserProfile();
        if (!profile.Equals(stored))
        {
            profile.UpdatedAt = DateTime.UtcNow;
            // Replaces the whole stored entry, not single fields.
            context.UserProperties[nameof(EsiaUserProfile)] = JObject.FromObject(profile);
        }

        return Task.CompletedTask;
    }
}
