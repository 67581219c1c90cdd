// Stand-in for the MSS service: takes POST /mss/ExecuteMacroSignIn as the MSS client sends it
// (form fields, `data` = base64 of gzip of the request XML) and answers from data/mss.json: the
// "выписка" documents TINFO, TPAL, MAI2L, OPERL by snils, ogrn or pcLink, and the
// lka_corr_additional update of phone and e-mail, kept in memory. It checks no licence key.
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

public static class MssService
{
    public static void MapMss(this WebApplication app)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "mss.json")))!;
        app.MapPost("/mss/ExecuteMacroSignIn", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(form["data"].ToString())), CompressionMode.Decompress);
            var outer = XDocument.Parse(await new StreamReader(gzip).ReadToEndAsync());
            var inner = XDocument.Parse(outer.Root!.Element("data")!.Element("sys_bpms_docs_clob")!.Descendants("vartext").First().Value).Root!;
            lock (data)
                return Results.Content(Answer(data, inner), "text/xml; charset=utf-8");
        });
    }

    private static string Answer(JsonNode data, XElement request)
    {
        if (request.Name == "lka_corr_additional")
        {
            var tenant = Find(data, (string?)request.Element("snils"), (string?)request.Element("ogrn"));
            if (tenant == null)
                return Reply("Арендатор не найден");
            foreach (var additional in request.Descendants("additional"))
            {
                var field = (string?)additional.Element("name") switch { "additional_phone" => "corr_phone", "additional_mail" => "corr_email", _ => null };
                if (field != null)
                    tenant[field] = (string?)additional.Element("value");
            }
            return Reply(null, []);
        }

        var get = request.Element("get");
        if ((string?)get?.Attribute("object") != "выписка")
            return Reply($"Объект {(string?)get?.Attribute("object") ?? request.Name.LocalName} не поддерживается");
        var values = get.Element("doc")!.Elements("value").ToDictionary(x => (string)x.Attribute("name")!, x => x.Value);
        var type = values.GetValueOrDefault("type");

        if (type == "OPERL")
        {
            var link = long.Parse(values.GetValueOrDefault("pcLink") ?? "0");
            var contract = data["tenants"]!.AsArray().SelectMany(t => t!["contracts"]!.AsArray()).FirstOrDefault(c => (long)c!["link"]! == link);
            return Reply(null, contract?["operations"]?.AsArray().Select(op =>
            {
                var row = op!.DeepClone();
                row["pcLink"] = link;
                return row;
            }) ?? []);
        }

        var snils = values.GetValueOrDefault("snils");
        var ogrn = values.GetValueOrDefault("ogrn");
        if (string.IsNullOrWhiteSpace(snils) && string.IsNullOrWhiteSpace(ogrn))
            return Reply("Не задан СНИЛС или ОГРН");
        var found = Find(data, snils, ogrn);
        return type switch
        {
            "TINFO" => Reply(null, found == null ? [] : [Strip(found, "contracts", "notifications")]),
            // A contract row carries the landlord's payment details from the data file's "landlord".
            "TPAL" => Reply(null, found?["contracts"]?.AsArray().Select(c =>
            {
                var row = data["landlord"]!.DeepClone().AsObject();
                foreach (var (key, value) in c!.AsObject())
                    if (key != "operations")
                        row[key] = value?.DeepClone();
                return (JsonNode)row;
            }) ?? []),
            "MAI2L" => Reply(null, found?["notifications"]?.AsArray().Select(n => n!.DeepClone()) ?? []),
            _ => Reply($"Тип выписки {type} не поддерживается")
        };
    }

    /// <summary>The tenant by snils (compared without "-" and spaces) or, when no snils is given, by ogrn.</summary>
    private static JsonObject? Find(JsonNode data, string? snils, string? ogrn)
    {
        static string Digits(string? s) => (s ?? "").Replace("-", "").Replace(" ", "");
        return data["tenants"]!.AsArray().Select(t => t!.AsObject()).FirstOrDefault(t => string.IsNullOrWhiteSpace(snils)
            ? !string.IsNullOrWhiteSpace(ogrn) && (string?)t["ogrn"] == ogrn
            : Digits((string?)t["snils"]) == Digits(snils));
    }

    private static JsonObject Strip(JsonObject source, params string[] keys)
    {
        var row = source.DeepClone().AsObject();
        foreach (var key in keys)
            row.Remove(key);
        return row;
    }

    /// <summary>The reply the client parses: param error/errormsg, the protocol, the rows as JSON ("{}" for none).</summary>
    private static string Reply(string? error, IEnumerable<JsonNode>? rows = null)
    {
        var list = rows?.ToList() ?? [];
        return new XElement("bpms_macro_response",
            new XElement("param", new XAttribute("error", error == null ? "0" : "1"), new XAttribute("errormsg", error ?? "")),
            new XElement("data",
                new XElement("sys_protocols", new XElement("row", new XAttribute("xmldata", error ?? $"строк: {list.Count}"))),
                new XElement("sys_bpms_docs_clob", new XElement("row", list.Count == 0 ? "{}" : new JsonArray([.. list]).ToJsonString())))).ToString();
    }
}
