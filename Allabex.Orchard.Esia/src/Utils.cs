namespace Allabex.Orchard.Esia;

public static class Utils
{
    /// <summary>
    /// Декодирование строки base64url (без дополнения "=")
    /// </summary>
    public static byte[] Base64UrlDecode(string input)
    {
        var base64 = input.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Кодирование в base64url (без дополнения "=")
    /// </summary>
    public static string Base64UrlEncode(byte[] input)
        => Convert.ToBase64String(input).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
