/*
 * Implements the ESIA OAuth sign-in on top of the framework's OAuth handler, adding a request
 * signature wherever a client secret would otherwise go. BuildChallengeUrl signs the outgoing
 * authorization redirect, and ExchangeCodeAsync signs the code-for-token request. Both sign the
 * same concatenation, scope + timestamp + client id + state, through IEsiaSignService using the
 * configured certificate thumbprint. CreateTicketAsync reads the subject id from the access token
 * and calls the person resource, optionally its roles and then its contacts. It merges everything
 * into one JSON object, from which the claim actions set in EsiaOptions build the user's claims.
 * The remaining overrides only delegate to the base handler.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using Allabex.Orchard.Esia.Configuration.Model;
using Allabex.Orchard.Esia.Exceptions;
using Allabex.Orchard.Esia.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Allabex.Orchard.Esia.Configuration;

public class EsiaHandler : OAuthHandler<EsiaOptions>
{
    private readonly IEsiaSignService esiaSignService;

    /// <summary>
    /// An encoder that admits all Unicode ranges keeps Cyrillic text unescaped when this JSON is
    /// written out.
    /// </summary>
    private readonly JsonSerializerOptions payloadSerializerOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public EsiaHandler(IOptionsMonitor<EsiaOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        ISystemClock clock, IEsiaSignService esiaSignService)
        : base(options, logger, encoder, clock)
    {
        this.esiaSignService = esiaSignService;
    }

    protected override async Task<AuthenticationTicket> CreateTicketAsync(ClaimsIdentity identity,
        AuthenticationProperties properties, OAuthTokenResponse tokens)
    {
        // The access token is treated as a dot-separated token, and its second segment, the
        // payload, is decoded from base64url to find the subject id.
        var parts = tokens.AccessToken.Split('.');
        var header = Encoding.UTF8.GetString(Utils.Base64UrlDecode(parts[0]));
        var userPayloadString = Encoding.UTF8.GetString(Utils.Base64UrlDecode(parts[1]));

        var payload = JsonDocument.Parse(userPayloadString).RootElement;
        // MarkerPayloadData supplies the subject id used as oid in every user-information URL
        // below.
        var payloadData = JsonSerializer.Deserialize<MarkerPayloadData>(userPayloadString);
        var oid = payloadData.UrnEsiaSubjectId;

        // The subject id is appended directly to the user-information endpoint, so that endpoint
        // must end with a slash. The roles and contacts requests use sub-paths of the same
        // resource.
        var userRequest = new HttpRequestMessage(HttpMethod.Get, this.Options.UserInformationEndpoint + oid);
        userRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        var userResponse = await Backchannel.SendAsync(userRequest, this.Context.RequestAborted);
        if (!userResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"An error occurred when retrieving Esia user information ({userResponse.StatusCode}). Please check if the authentication information is correct in the corresponding Esia Application.");
        }

        var payloadStream = await userResponse.Content.ReadAsStreamAsync();
        var payloadNode = JsonNode.Parse(payloadStream).AsObject();

        // A missing "trusted" property counts the same as false, and either stops sign-in before
        // any claim is added.
        if (!payloadNode.TryGetPropertyValue("trusted", out var trusted) || !trusted.GetValue<bool>())
        {
            throw new UntrustedUserException("Вход разрешен только для подтвержденных учетных записей");
        }

        // The name identifier is the ESIA subject id, so a user stays linked to the same local
        // account across sign-ins.
        identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, oid.ToString()));

        // The roles request is made only when "usr_org" is among the configured scopes. Otherwise
        // no "roles" or "ogrns" properties are added, and the esia_ogrns claim stays absent.
        if (this.Options.Scope.Contains("usr_org"))
        {
            var userOrgsRequest = new HttpRequestMessage(HttpMethod.Get,
                this.Options.UserInformationEndpoint + oid + "/roles");
            userOrgsRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
            var userOrgsResponse = await Backchannel.SendAsync(userOrgsRequest, this.Context.RequestAborted);
            if (!userOrgsResponse.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"(org) An error occurred when retrieving Esia user information ({userOrgsResponse.StatusCode}). Please check if the authentication information is correct in the corresponding Esia Application.");
            }

            var userOrgsJson = await userOrgsResponse.Content.ReadAsStringAsync();
            this.Logger.LogInformation("Ответ от ЕСИА при запросе roles: " + userOrgsJson);
            var userOrgsNode = JsonNode.Parse(userOrgsJson);
            payloadNode.Add("roles", userOrgsNode);

            // Если пользователь является руководителем организаций или
            // администратором организаций, то присутствует параметр типа "ogrn"
            // со значением, соответствующим ОГРН организации.
            var orgs = new List<string>();
            // Convert.ToBoolean on a missing flag yields false. An element counts only if it is
            // active and also admin or chief; for example, {active:true, chief:true, ogrn:"X"}
            // contributes "X". If "size" is missing or not numeric, the loop is skipped and
            // "ogrns" becomes an empty string.
            if (int.TryParse(userOrgsNode["size"]?.ToString(), out var size))
            {
                for (int i = 0; i < size; i++)
                {
                    var element = userOrgsNode["elements"][i];
                    var admin = System.Convert.ToBoolean(element["admin"]?.ToString());
                    var chief = System.Convert.ToBoolean(element["chief"]?.ToString());
                    var active = System.Convert.ToBoolean(element["active"]?.ToString());
                    var ogrn = element["ogrn"]?.ToString();
                    if (active && (admin || chief)) orgs.Add(ogrn);
                }
            }

            // The OGRNs are stored as one comma-separated string, which EsiaOptions maps to the
            // esia_ogrns claim.
            payloadNode.Add("ogrns", string.Join(",", orgs));
        }

        // info fields (phone, email)
        var userContactsRequest = new HttpRequestMessage(HttpMethod.Get,
            this.Options.UserInformationEndpoint + oid + "/ctts?embed=(elements)");
        userContactsRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        var userContactsResponse = await Backchannel.SendAsync(userContactsRequest, this.Context.RequestAborted);
        if (!userContactsResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"(ctts) An error occurred when retrieving Esia user information ({userContactsResponse.StatusCode}). Please check if the authentication information is correct in the corresponding Esia Application.");
        }
        
        var userContactsJson =  await userContactsResponse.Content.ReadAsStringAsync();
        this.Logger.LogInformation("Ответ от ЕСИА при запросе ctts: " + userContactsJson);

        var userContactsNode = JsonNode.Parse(userContactsJson);
        // Only contacts with vrfStu "VERIFIED" are used: type EML becomes "email" and type MBT
        // becomes "mobile". JsonObject.Add rejects a key already present, so each type can be
        // added once.
        if (userContactsNode is not null && userContactsNode["elements"] is JsonArray)
        {
            foreach (var ctt in userContactsNode["elements"].AsArray())
            {
                var o = ctt.AsObject();
                if (o.TryGetPropertyValue("type", out var typeCtt) &&
                    o.TryGetPropertyValue("vrfStu", out var statusCtt) &&
                    o.TryGetPropertyValue("value", out var valueCtt))
                {
                    if (typeCtt != null && statusCtt != null && valueCtt != null &&
                        statusCtt.GetValue<string>() == "VERIFIED")
                    {
                        
                        if (typeCtt.GetValue<string>() == "EML")
                            payloadNode.Add("email", valueCtt.GetValue<string>());
                        
                        else
                        if (typeCtt.GetValue<string>() == "MBT")
                        payloadNode.Add("mobile", valueCtt.GetValue<string>());
                    }
                }
            }
        }

        // The merged node becomes the JsonElement that the claim actions read. Claims therefore
        // come from the person data plus the added roles, ogrns, email and mobile.
        var payloadElement = JsonSerializer.Deserialize<JsonElement>(payloadNode, payloadSerializerOptions);

        var context = new OAuthCreatingTicketContext(new ClaimsPrincipal(identity), properties, this.Context, this.Scheme, this.Options, Backchannel, tokens, payloadElement);
        context.RunClaimActions();

        // The CreatingTicket event runs after the claim actions, so handlers can see and alter the
        // mapped claims before the ticket is built.
        await this.Events.CreatingTicket(context);
        return new AuthenticationTicket(context.Principal, context.Properties, this.Scheme.Name);
    }

    protected override async Task<OAuthTokenResponse> ExchangeCodeAsync(OAuthCodeExchangeContext context)
    {
        //  client_id = Мнемоника ИС
        //  
        //  client_secret = Подпись([scope][timestamp][clientId][state])     (символы "[", "]" в строку не включаются)
        //  
        //  code = Содержание маркера доступа
        //  
        //  grant_type = "authorization_code"
        //  
        //  scope = Перечень запрашиваемых информационных ресурсов в текущем сеансе авторизации
        //  
        //  state = Состояние сеанса
        //  
        //  redirect_uri = Адрес возврата
        //  
        //  timestamp = Текущие дата и время
        //  
        //  token_type = "Bearer"
        //  
        
        var ts = DateTime.Now.ToUniversalTime().ToString("yyyy.MM.dd HH:mm:ss +0000");
        // The scope string joined here must match both the signed text and the "scope" parameter
        // sent below, or the signature will not verify.
        var scope = string.Join(" ", this.Options.Scope);
        // The state is produced by protecting the current properties with the configured
        // StateDataFormat. The same value is both signed and sent as "state".
        var state = Options.StateDataFormat.Protect(context.Properties);
        // The signed text is the concatenation scope + timestamp + client id + state, with no
        // separators, and it is sent as client_secret. BuildChallengeUrl uses the same order.
        var secret = esiaSignService.SignText(this.Options.CertificateThumbprint, scope + ts + this.Options.ClientId + state);

        var parameters = new Dictionary<string, string>
        {
            { "client_id", this.Options.ClientId },
            { "code", context.Code},
            { "grant_type", "authorization_code"},
            { "client_secret", secret},
            { "state", state},
            { "redirect_uri", context.RedirectUri},
            { "scope", string.Join(" ", this.Options.Scope)},
            { "timestamp", ts},
            { "token_type", "Bearer" },
        };


        // EsiaOptionsConfiguration sets UsePkce to false, so this branch runs only if PKCE is
        // switched on. The verifier is removed from the properties once it has been copied into
        // the request.
        if (context.Properties.Items.TryGetValue(OAuthConstants.CodeVerifierKey, out var codeVerifier))
        {
            parameters.Add(OAuthConstants.CodeVerifierKey, codeVerifier);
            context.Properties.Items.Remove(OAuthConstants.CodeVerifierKey);
        }

        var content = new FormUrlEncodedContent(parameters);

        var requestMessage = new HttpRequestMessage(HttpMethod.Post, this.Options.TokenEndpoint);
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        requestMessage.Content = content;
        requestMessage.Version = Backchannel.DefaultRequestVersion;
        var response = await Backchannel.SendAsync(requestMessage, this.Context.RequestAborted);
        if (response.IsSuccessStatusCode)
        {
            var tokenJson = await response.Content.ReadAsStringAsync(); 
            this.Logger.LogInformation("Получен ответ от ЕСИА при запросе токена.");

            var payload = JsonDocument.Parse(tokenJson);

            // A success status can still carry an "error" property in the body. It is turned into
            // a failure whose message is the error, then a space and error_description when
            // present.
            if (payload.RootElement.TryGetProperty("error", out var error))
            {
                var errorBuilder = new StringBuilder();
                errorBuilder.Append(error);
                if (payload.RootElement.TryGetProperty("error_description", out var errorDescription))
                {
                    errorBuilder.Append(' ');
                    errorBuilder.Append(errorDescription);
                }

                return OAuthTokenResponse.Failed(new Exception(errorBuilder.ToString()));
            }

            return OAuthTokenResponse.Success(payload);
        }
        else
        {
            // On a non-success status, the failure message includes the status code, the headers
            // and the body, as assembled by Display.
            var body = await Display(response);
            return OAuthTokenResponse.Failed(new Exception("OAuth token endpoint failure: " + body));
        }
    }

    /// <summary>
    /// This override and the ones that follow only delegate to OAuthHandler and change nothing.
    /// </summary>
    protected override string ResolveTarget(string scheme)
    {
        return base.ResolveTarget(scheme);
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        return base.HandleChallengeAsync(properties);
    }

    protected override void GenerateCorrelationId(AuthenticationProperties properties)
    {
        base.GenerateCorrelationId(properties);
    }

    protected override string BuildChallengeUrl(AuthenticationProperties properties, string redirectUri)
    {
        // Only the path and query of the computed redirect URI are kept, joined to the site's
        // BaseUrl without its trailing slash. For example, BaseUrl "X/" and callback
        // "/signin-esia" give "X/signin-esia". The host ESIA returns to is therefore the
        // configured one, not the one the request came in on.
        redirectUri = this.Options.BaseUrl.TrimEnd('/') + new Uri(redirectUri).PathAndQuery;

        var targetUrl = base.BuildChallengeUrl(properties, redirectUri);

        //Append signature and timestamp to targeturl
        
        var ts = DateTime.Now.ToUniversalTime().ToString("yyyy.MM.dd HH:mm:ss +0000");

        var targetUri = new Uri(targetUrl);


        // client_id, scope and state are read back from the URL the base class built. The
        // signature then covers exactly the decoded values ESIA receives.
        var queryParams = System.Web.HttpUtility.ParseQueryString(targetUri.Query);

        string scopeValue = queryParams["scope"];
        string stateValue = queryParams["state"];
        string clientValue = queryParams["client_id"];

        var secret = esiaSignService.SignText(this.Options.CertificateThumbprint, scopeValue + ts + clientValue + stateValue);
        if (secret is null)
        {
            throw new ArgumentNullException("secret", "Не удалось подписать контрольный текст.");
        }
        // The URL already has a query string from the base class, so the extra parameters are
        // appended with "&". The timestamp goes in escaped because it contains spaces and a plus
        // sign.
        targetUrl += "&client_secret=" + Uri.EscapeDataString(secret) + "&timestamp=" + Uri.EscapeDataString(ts) + "&access_type=online";
        return targetUrl;
    }

    protected override string FormatScope()
    {
        return base.FormatScope();
    }

    protected override string FormatScope(IEnumerable<string> scopes)
    {
        return base.FormatScope(scopes);
    }

    protected override Task<HandleRequestResult> HandleAccessDeniedErrorAsync(AuthenticationProperties properties)
    {
        return base.HandleAccessDeniedErrorAsync(properties);
    }

    protected override bool ValidateCorrelationId(AuthenticationProperties properties)
    {
        return base.ValidateCorrelationId(properties);
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        return base.HandleAuthenticateAsync();
    }

    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        return base.HandleForbiddenAsync(properties);
    }

    protected override Task<HandleRequestResult> HandleRemoteAuthenticateAsync()
    {
        return base.HandleRemoteAuthenticateAsync();
    }

    protected override Task InitializeEventsAsync()
    {
        return base.InitializeEventsAsync();
    }

    protected override Task InitializeHandlerAsync()
    {
        return base.InitializeHandlerAsync();
    }

    public override Task<bool> HandleRequestAsync()
    {
        return base.HandleRequestAsync();
    }

    public override Task<bool> ShouldHandleRequestAsync()
    {
        return base.ShouldHandleRequestAsync();
    }


    /// <summary>
    /// Builds a one-line "Status; Headers; Body" text for the token failure message, reading the
    /// whole response body.
    /// </summary>
    private static async Task<string> Display(HttpResponseMessage response)
    {
        var output = new StringBuilder();
        output.Append("Status: " + response.StatusCode + ";");
        output.Append("Headers: " + response.Headers.ToString() + ";");
        output.Append("Body: " + await response.Content.ReadAsStringAsync() + ";");
        return output.ToString();
    }
}
