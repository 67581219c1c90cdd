/*
 * Form model for the ESIA settings page; its required messages are the same as those of
 * EsiaAuthenticationService.ValidateSettings.
 */
using System.ComponentModel.DataAnnotations;

namespace Allabex.Orchard.Esia.ViewModels;

public class EsiaAuthenticationSettingsViewModel
{
    [Required(ErrorMessage = "Не указана мнемоника информационной системы")]
    public string Mnemonic { get; set; }

    [Required(ErrorMessage = "Не указан отпечаток сертификата")]
    public string CertificateThumbprint { get; set; }

    public string Scope { get; set; }

    /// <summary>
    /// Bound from a checkbox, so an unchecked box gives false.
    /// </summary>
    public bool TestMode { get; set; }

    public string CallbackUrl { get; set; }
}
