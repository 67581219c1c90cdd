// Stand-in for the EGRUL service: POST /egrul with the form field "identifier" (JSON with the
// searchcode) answers the organisations of data/egrul.json whose INN or OGRN is that code, as one
// table. It neither checks nor holds a licence key.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OutsideServices;

public static class EgrulService
{
    private static readonly string[] Columns = ["name", "sname", "ogrn", "inn", "cpp"];

    public static void MapEgrul(this WebApplication app)
    {
        var organisations = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "egrul.json"))).AsArray();

        app.MapPost("/egrul", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var code = (string)JsonNode.Parse(form["identifier"].ToString())?["searchcode"];
            var rows = organisations
                .Where(o => (string)o["inn"] == code || (string)o["ogrn"] == code)
                .Select(o => Columns.Select(c => (string)o[c]));
            var table = new { TableName = "DICTIONARY_CORR_EGRUL", Columns = Columns.Select(c => c + ":System.String"), Rows = rows };
            // The client reads the names as declared (Data, Columns, ...), not in camel case.
            return Results.Json(new { Data = new[] { table }, ErrorMsg = (string)null }, new JsonSerializerOptions());
        });
    }
}
