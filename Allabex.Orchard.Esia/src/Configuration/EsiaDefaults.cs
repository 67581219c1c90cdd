/*
 * Holds the fixed scheme name, display name and the ESIA OAuth endpoints, one production set and
 * one test set; EsiaOptions starts with the production set.
 */
namespace Allabex.Orchard.Esia.Configuration;

public class EsiaDefaults
{
    public const string AuthenticationScheme = "Esia";

    public static readonly string DisplayName = "Госуслуги";

    public static readonly string AuthorizationEndpoint = "https://esia.gosuslugi.ru/aas/oauth2/ac";

    public static readonly string TokenEndpoint = "https://esia.gosuslugi.ru/aas/oauth2/te";

    public static readonly string UserInformationEndpoint = "https://esia.gosuslugi.ru/rs/prns/";

    /// <summary>
    /// EsiaOptionsConfiguration swaps in these three test endpoints together when the tenant's
    /// settings turn on test mode.
    /// </summary>
    public static readonly string TestAuthorizationEndpoint = "https://esia-portal1.test.gosuslugi.ru/aas/oauth2/ac";

    public static readonly string TestTokenEndpoint = "https://esia-portal1.test.gosuslugi.ru/aas/oauth2/te";

    public static readonly string TestUserInformationEndpoint = "https://esia-portal1.test.gosuslugi.ru/rs/prns/";
}
