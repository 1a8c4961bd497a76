// Stand-in for the 디오니소스 web ERP (not the real product): /dionysos/login starts a session and sets its
// JSESSIONID cookie, as the user's own ERP login does; the service URL reads a platform XML query (the
// agent's request format), and answers ErrorCode/ErrorMsg and one Dataset holding one page of the rows
// in data/stub-data.json at or after the watermark search parameter. An unknown session gets -200;
// POST /stub/dionysos/forget drops every session, as a restart of the ERP would.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Stubs;

public sealed class DionysosStub
{
    private static readonly XNamespace Ns = "http://www.tobesoft.com/platform/dataset";
    private readonly JsonObject _data;
    private readonly CyvevioStub _cyvevio;

    /// <summary>Live session ids; clearing it is what a restart of the ERP does.</summary>
    public ConcurrentDictionary<string, bool> Sessions { get; } = new();

    public DionysosStub(JsonObject data, CyvevioStub cyvevio)
    {
        _data = data;
        _cyvevio = cyvevio;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/dionysos/login", (HttpContext ctx) =>
        {
            var id = Guid.NewGuid().ToString("N");
            Sessions[id] = true;
            ctx.Response.Cookies.Append("JSESSIONID", id);
            return Results.Json(new { cookie = "JSESSIONID=" + id, gv_dbUid = (string?)_data["dionysosDbUid"] });
        });
        app.MapPost("/stub/dionysos/forget", () => { Sessions.Clear(); return Results.NoContent(); });
        app.MapPost("/dionysos/service", async (HttpContext ctx) =>
        {
            var session = ctx.Request.Cookies["JSESSIONID"];
            if (session is null || !Sessions.ContainsKey(session))
                return Reply(-200, "세션이 만료되었습니다. 다시 로그인해 주세요.", null);
            var request = await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted);
            var datasets = request.Root!.Elements(Ns + "Dataset").ToList();
            string? Col(XElement? dataset, string id) =>
                dataset?.Element(Ns + "Rows")?.Element(Ns + "Row")?.Elements(Ns + "Col").FirstOrDefault(c => (string?)c.Attribute("id") == id)?.Value;
            var cmd = datasets.FirstOrDefault(d => (string?)d.Attribute("id") == "fsp_ds_cmd");
            var sqlId = Col(cmd, "SQL_ID");
            var service = _cyvevio.Plan["dionysos"]?["services"]?.AsArray().FirstOrDefault(s => (string?)s!["sqlId"] == sqlId);
            if (service is null || _data["dionysosRows"]?[sqlId!] is not JsonArray rows)
                return Reply(-1, $"알 수 없는 서비스입니다: {sqlId}", null);
            var input = datasets.FirstOrDefault(d => (string?)d.Attribute("id") == (string?)service["inDatasetName"]);
            var since = Col(input, (string?)service["watermarkParam"] ?? "") ?? "";
            var column = (string?)service["watermarkColumn"] ?? "";
            var page = int.Parse(Col(cmd, "PAGE_NO") ?? "1");
            var size = int.Parse(Col(cmd, "PAGE_SIZE") ?? "100");
            var matching = rows.Select(r => r!.AsObject())
                .Where(r => string.CompareOrdinal(Digits((string?)r[column]), since) >= 0)
                .Skip((page - 1) * size).Take(size).ToList();
            return Reply(0, "SUCCESS", matching);
        });
    }

    private static string Digits(string? value) => new string((value ?? "").Where(char.IsDigit).Take(8).ToArray());

    private static IResult Reply(int code, string message, List<JsonObject>? rows)
    {
        var root = new XElement(Ns + "Root", new XAttribute("ver", "5000"),
            new XElement(Ns + "Parameters",
                new XElement(Ns + "Parameter", new XAttribute("id", "ErrorCode"), new XAttribute("type", "int"), code),
                new XElement(Ns + "Parameter", new XAttribute("id", "ErrorMsg"), new XAttribute("type", "string"), message)));
        if (rows is not null)
        {
            var columns = rows.SelectMany(r => r.Select(kv => kv.Key)).Distinct().ToList();
            root.Add(new XElement(Ns + "Dataset", new XAttribute("id", "ds_out"),
                new XElement(Ns + "ColumnInfo", columns.Select(c =>
                    new XElement(Ns + "Column", new XAttribute("id", c), new XAttribute("type", "string"), new XAttribute("size", 256)))),
                new XElement(Ns + "Rows", rows.Select(r =>
                    new XElement(Ns + "Row", r.Select(kv => new XElement(Ns + "Col", new XAttribute("id", kv.Key), (string?)kv.Value)))))));
        }
        return Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + root.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
    }
}
