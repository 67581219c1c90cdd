namespace Allabex.Orchard.Esia.Services;

public interface IEsiaSignService
{
    /// <summary>
    /// Подписать текст сертификатом с указанным отпечатком
    /// </summary>
    /// <returns>Отсоединённая подпись CMS в кодировке base64url</returns>
    string SignText(string thumbprint, string text);
}
