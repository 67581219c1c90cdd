namespace Allabex.Orchard.Libs.MssServiceClient.Options;

/// <summary>
///     Настройки подключения к сервису МСС (секция "MssServiceConfig"); Url и LicenseKey обязательны
/// </summary>
public class MssServiceConfig
{
    public string Url { get; set; }
    public string LicenseKey { get; set; }
    public string DbServer { get; set; }
    public string DbName { get; set; }
    public string DataSourceType { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    /// <summary>
    ///     Время жизни ответов в кэше, минут; 0 - без кэша
    /// </summary>
    public int HttpMemoryCacheLifeTimeMinutes { get; set; }
    public bool PrintBillDisable { get; set; }
    public bool NotificationsDisable { get; set; }
}
