/*
 * Keeps the ESIA authentication settings as one section of the Orchard site settings and checks
 * that the required fields are filled. GetSettingsAsync reads the cached site settings for reading
 * only, while LoadSettingsAsync and UpdateSettingsAsync work on a freshly loaded copy that may be
 * changed and saved.
 */
using System.ComponentModel.DataAnnotations;
using Allabex.Orchard.Esia.Settings;
using OrchardCore.Entities;
using OrchardCore.Settings;

namespace Allabex.Orchard.Esia.Services;

/// <summary>
/// Reads and writes the ESIA settings as a section of the site settings.
/// </summary>
public class EsiaAuthenticationService : IEsiaAuthenticationService
{
    private readonly ISiteService _siteService;

    public EsiaAuthenticationService(ISiteService siteService)
    {
        _siteService = siteService;
    }

    public async Task<EsiaAuthenticationSettings> GetSettingsAsync()
    {
        var container = await _siteService.GetSiteSettingsAsync();
        // As<T> returns a new instance with default values when the section was never saved, so
        // the result is never null.
        return container.As<EsiaAuthenticationSettings>();
    }

    public async Task<EsiaAuthenticationSettings> LoadSettingsAsync()
    {
        var container = await _siteService.LoadSiteSettingsAsync();
        return container.As<EsiaAuthenticationSettings>();
    }

    public async Task UpdateSettingsAsync(EsiaAuthenticationSettings settings)
    {
        // Loads rather than gets, because the cached site settings must not be changed in place.
        var container = await _siteService.LoadSiteSettingsAsync();
        // Put overwrites the whole section stored under the settings type.
        container.Put(settings);
        await _siteService.UpdateSiteSettingsAsync(container);
    }

    /// <summary>
    /// The mnemonic and the certificate thumbprint are required.
    /// </summary>
    public IEnumerable<ValidationResult> ValidateSettings(EsiaAuthenticationSettings settings)
    {
        // Both checks run, so a caller gets every error at once; an empty list means the settings
        // are valid.
        var results = new List<ValidationResult>();

        // Whitespace-only values count as missing, the same as null or empty.
        if (string.IsNullOrWhiteSpace(settings.Mnemonic))
        {
            results.Add(new ValidationResult("Не указана мнемоника информационной системы", new[] { nameof(settings.Mnemonic) }));
        }

        if (string.IsNullOrWhiteSpace(settings.CertificateThumbprint))
        {
            results.Add(new ValidationResult("Не указан отпечаток сертификата", new[] { nameof(settings.CertificateThumbprint) }));
        }

        return results;
    }
}
