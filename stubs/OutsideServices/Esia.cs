// Stand-in for ESIA (Госуслуги), a sign-in service: only what EsiaHandler calls, answering from
// data/esia.json. /aas/oauth2/ac and /aas/oauth2/te take a client_secret only when it is a detached
// CMS signature of scope + timestamp + client_id + state by the client's certificate
// (data/esia-client.pfx, which it puts with its key into the current user's store so that the
// program can sign). The access token is a JWT of the person's oid, signed with this process's key.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace OutsideServices;

public static class EsiaService
{
    public static void MapEsia(this WebApplication app)
    {
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        var persons = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "esia.json"))).AsArray();
        var client = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(data, "esia-client.pfx"), "",
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            if (store.Certificates.Find(X509FindType.FindByThumbprint, client.Thumbprint, false).Count == 0)
                store.Add(client);
        }

        var codes = new ConcurrentDictionary<string, long>();
        var tokenKey = RandomNumberGenerator.GetBytes(32);

        // The token holds only the oid, with no expiry claim, and Answer accepts it for as long as
        // this process runs, although the reply states expires_in 3600; ESIA's own access tokens
        // expire.
        string Token(long oid)
        {
            var unsigned = WebEncoders.Base64UrlEncode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "."
                + WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes($"{{\"urn:esia:sbj_id\":{oid}}}"));
            return unsigned + "." + WebEncoders.Base64UrlEncode(HMACSHA256.HashData(tokenKey, Encoding.UTF8.GetBytes(unsigned)));
        }

        bool Signed(Func<string, string> value)
        {
            try
            {
                var text = value("scope") + value("timestamp") + value("client_id") + value("state");
                var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(text)), detached: true);
                cms.Decode(WebEncoders.Base64UrlDecode(value("client_secret")));
                // A signer not carried in the message is looked up in the extra store, the client's certificate alone.
                cms.CheckSignature(new X509Certificate2Collection(client), verifySignatureOnly: true);
                return cms.SignerInfos.Cast<SignerInfo>().All(s => s.Certificate is null || s.Certificate.Thumbprint == client.Thumbprint);
            }
            catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
            {
                return false;
            }
        }

        var refused = Results.BadRequest(new { error = "invalid_client", error_description = "Неверная подпись client_secret" });

        app.MapGet("/aas/oauth2/ac", (HttpRequest request) =>
        {
            var query = request.Query;
            if (!Signed(k => query[k])) return refused;
            if (!long.TryParse(query["person"], out var oid))
            {
                var links = persons.Select(p => $"<li><a href=\"{WebUtility.HtmlEncode(request.Path + request.QueryString.Add("person", p["oid"].ToString()))}\">"
                    + WebUtility.HtmlEncode($"{p["person"]["lastName"]} {p["person"]["firstName"]} {p["person"]["middleName"]}") + "</a></li>");
                return Results.Content("<!DOCTYPE html><meta charset=\"utf-8\"><title>Госуслуги</title><h1>Выберите пользователя</h1><ul>"
                    + string.Concat(links) + "</ul>", "text/html; charset=utf-8");
            }
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            codes[code] = oid;
            return Results.Redirect(QueryHelpers.AddQueryString(query["redirect_uri"].ToString(),
                new Dictionary<string, string> { ["code"] = code, ["state"] = query["state"] }));
        });

        app.MapPost("/aas/oauth2/te", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!Signed(k => form[k])) return refused;
            // Only the code and the client_secret signature are checked here: grant_type and
            // redirect_uri in the form are never read, while ESIA, following OAuth 2.0, takes a
            // code only with grant_type authorization_code.
            if (!codes.TryRemove(form["code"].ToString(), out var oid))
                return Results.BadRequest(new { error = "invalid_grant", error_description = "Неизвестный код" });
            return Results.Json(new { access_token = Token(oid), token_type = "Bearer", expires_in = 3600, state = form["state"].ToString() });
        });

        IResult Answer(HttpRequest request, long oid, Func<JsonNode, object> part)
        {
            if (request.Headers.Authorization != "Bearer " + Token(oid)) return Results.Unauthorized();
            var person = persons.FirstOrDefault(p => (long)p["oid"] == oid);
            return person is null ? Results.NotFound() : Results.Json(part(person));
        }

        app.MapGet("/rs/prns/{oid:long}", (HttpRequest request, long oid) => Answer(request, oid, p => p["person"]));
        app.MapGet("/rs/prns/{oid:long}/roles", (HttpRequest request, long oid) =>
            Answer(request, oid, p => new { size = p["orgs"].AsArray().Count, elements = p["orgs"] }));
        app.MapGet("/rs/prns/{oid:long}/ctts", (HttpRequest request, long oid) => Answer(request, oid, p => new { elements = p["ctts"] }));
    }
}
