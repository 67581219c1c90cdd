namespace Allabex.Orchard.Libs.MssServiceClient.Models;

/// <summary>
///     Ответ сервиса МСС: признак ошибки, протокол и строки данных
/// </summary>
public class ServiceResponse<T> where T : ServiceResponseRow
{
    public bool Error { get; set; }
    public string ErrorMessage { get; set; }
    public string Protocol { get; set; }
    public List<T> Rows { get; set; }
}

/// <summary>
///     Строка ответа; имена свойств строк - имена полей JSON сервиса
/// </summary>
public class ServiceResponseRow
{
    public long link { get; set; }
}
