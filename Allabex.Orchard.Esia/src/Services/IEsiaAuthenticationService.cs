/*
 * Contract for reading, saving and validating the ESIA authentication settings.
 */
using System.ComponentModel.DataAnnotations;
using Allabex.Orchard.Esia.Settings;

namespace Allabex.Orchard.Esia.Services;

public interface IEsiaAuthenticationService
{
    Task<EsiaAuthenticationSettings> GetSettingsAsync();

    /// <summary>
    /// Returns a copy meant to be changed and passed to UpdateSettingsAsync.
    /// </summary>
    Task<EsiaAuthenticationSettings> LoadSettingsAsync();

    Task UpdateSettingsAsync(EsiaAuthenticationSettings settings);

    IEnumerable<ValidationResult> ValidateSettings(EsiaAuthenticationSettings settings);
}
