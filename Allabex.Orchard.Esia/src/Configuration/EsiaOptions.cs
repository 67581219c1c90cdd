/*
 * Sets the ESIA defaults on the OAuth options: the callback path, the production endpoints, and
 * the claim mappings from the merged JSON that EsiaHandler builds. It also adds the certificate
 * thumbprint used for signing and the site base URL used for redirects. Validation is relaxed so
 * that an empty client secret passes.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Allabex.Orchard.Esia.Exceptions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;

namespace Allabex.Orchard.Esia.Configuration;

public class EsiaOptions : OAuthOptions
{
    public string CertificateThumbprint { get; set; }
    public string BaseUrl { get; set; }

    public EsiaOptions()
    {
        CallbackPath = new Microsoft.AspNetCore.Http.PathString("/signin-esia");
        AuthorizationEndpoint = EsiaDefaults.AuthorizationEndpoint;
        TokenEndpoint = EsiaDefaults.TokenEndpoint;
        UserInformationEndpoint = EsiaDefaults.UserInformationEndpoint;

        // esia_name joins last, first and middle name with spaces. A missing part is joined as
        // empty, which leaves an extra space.
        ClaimActions.MapCustomJson("esia_name",
            json => string.Join(" ", json.GetString("lastName"), json.GetString("firstName"),
                json.GetString("middleName")));
        ClaimActions.MapJsonKey("esia_inn", "inn");
        ClaimActions.MapJsonKey("esia_snils", "snils");

        ClaimActions.MapJsonKey("esia_trusted", "trusted");
        ClaimActions.MapJsonKey("esia_status", "status");
        // "ogrns", "email" and "mobile" are not returned by ESIA directly; EsiaHandler adds them
        // to the payload before the claim actions run.
        ClaimActions.MapJsonKey("esia_ogrns", "ogrns");

        ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", "email");

        ClaimActions.MapJsonKey("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone", "mobile");
    }

    /// <summary>
    /// ESIA takes a signature of each request instead of a client secret, so the options validate
    /// without one.
    /// </summary>
    public override void Validate()
    {
        var clientSecret = ClientSecret;
        // Any non-empty placeholder satisfies the base check for a client secret.
        ClientSecret = nameof(ClientSecret);
        try
        {
            base.Validate();
        }
        finally
        {
            // The finally block restores the real value even if base validation throws.
            ClientSecret = clientSecret;
        }
    }
}
