namespace Allabex.Orchard.Libs.MssServiceClient.Models;

/// <summary>
///     Запрос к сервису МСС: объект и значения его параметров
/// </summary>
public class ServiceRequestObject
{
    public Guid Guid { get; set; }
    public string ObjectName { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();

    /// <summary>
    ///     Ключ кэша ответа; Guid в него не входит, так что равные запросы делят один ключ
    /// </summary>
    public string GetCacheKey() =>
        $"mss:{ObjectName}:" + string.Join(";", Values.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => $"{x.Key}={x.Value}"));
}
