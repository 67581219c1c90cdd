using Microsoft.AspNetCore.Http;

namespace Allabex.Orchard.Esia.Settings;

/// <summary>
/// Настройки входа через ЕСИА, хранимые в настройках сайта
/// </summary>
public class EsiaAuthenticationSettings
{
    /// <summary>
    /// Мнемоника информационной системы (client_id)
    /// </summary>
    public string Mnemonic { get; set; }

    /// <summary>
    /// Отпечаток сертификата, которым подписываются запросы к ЕСИА
    /// </summary>
    public string CertificateThumbprint { get; set; }

    /// <summary>
    /// Дополнительные запрашиваемые области доступа (например usr_org)
    /// </summary>
    public string Scope { get; set; }

    /// <summary>
    /// Использовать тестовую среду ЕСИА
    /// </summary>
    public bool TestMode { get; set; }

    /// <summary>
    /// Адрес возврата после входа
    /// </summary>
    public PathString CallbackPath { get; set; }
}
