// Stand-in for the Cyvevio server (not the real service): pairing claim/status/complete, consent, plan,
// ingest and error reports as the agent calls them, plus /stub/approve (what the operator's web console
// does) and /stub/ingested, /stub/errors, /stub/consents to see what arrived. Codes, tenant and plan come from
// data/stub-data.json; everything received is kept in memory only.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class CyvevioStub
{
    private sealed class Claim { public required string Code; public bool Approved; }

    private readonly JsonObject _data;
    private readonly ConcurrentDictionary<string, Claim> _claims = new();
    private readonly ConcurrentDictionary<string, bool> _keys = new();

    /// <summary>Rows received per table.</summary>
    public ConcurrentDictionary<string, int> Ingested { get; } = new();
    public ConcurrentQueue<JsonNode> Errors { get; } = new();
    public ConcurrentQueue<JsonNode> Consents { get; } = new();
    /// <summary>The plan served at /agents/plan; tests may change it.</summary>
    public JsonObject Plan { get; }

    public CyvevioStub(JsonObject data)
    {
        _data = data;
        Plan = data["plan"]!.AsObject();
    }

    private static IResult Fail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    private bool Authorized(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && _keys.ContainsKey(h[7..]);

    public void Map(WebApplication app)
    {
        var tenant = (string)_data["tenantSlug"]!;
        var expires = DateTimeOffset.UtcNow.AddYears(1).ToString("O");

        app.MapPost("/agents/pairing/claim", (JsonObject body) =>
        {
            var code = (string?)body["code"];
            if (code is null || !_data["pairingCodes"]!.AsArray().Any(c => (string?)c == code))
                return Fail(404, "연결 코드를 찾을 수 없습니다. 코드를 다시 확인해 주세요.");
            var ticket = Guid.NewGuid().ToString("N");
            _claims[ticket] = new Claim { Code = code };
            return Results.Json(new { ticket, tenantSlug = tenant, expiresAt = DateTimeOffset.UtcNow.AddMinutes(15).ToString("O") });
        });
        app.MapPost("/agents/pairing/status", (JsonObject body) =>
            _claims.TryGetValue((string?)body["ticket"] ?? "", out var claim)
                ? Results.Json(new { status = claim.Approved ? "APPROVED" : "WAITING_APPROVAL" })
                : Fail(404, "연결 요청을 찾을 수 없습니다."));
        app.MapPost("/agents/pairing/complete", (JsonObject body) =>
        {
            if (!_claims.TryGetValue((string?)body["ticket"] ?? "", out var claim)) return Fail(404, "연결 요청을 찾을 수 없습니다.");
            if (!claim.Approved) return Fail(409, "아직 승인되지 않은 연결 요청입니다.");
            var agentKey = "agk_" + Guid.NewGuid().ToString("N");
            _keys[agentKey] = true;
            return Results.Json(new { agentKey, expiresAt = expires, tenantSlug = tenant });
        });
        app.MapPost("/stub/approve", (JsonObject body) =>
        {
            var pending = _claims.Values.Where(c => c.Code == (string?)body["code"] && !c.Approved).ToList();
            pending.ForEach(c => c.Approved = true);
            return pending.Count > 0 ? Results.Json(new { approved = pending.Count }) : Fail(404, "대기 중인 연결 요청이 없습니다.");
        });

        app.MapPost("/agents/consent", (HttpContext ctx, JsonObject body) =>
        {
            if (!Authorized(ctx)) return Fail(401, "에이전트 키가 올바르지 않습니다.");
            Consents.Enqueue(body);
            return Results.NoContent();
        });
        app.MapGet("/agents/plan", (HttpContext ctx) =>
        {
            if (!Authorized(ctx)) return Fail(401, "에이전트 키가 올바르지 않습니다.");
            var plan = Plan.DeepClone().AsObject();
            if (plan["dionysos"] is JsonObject dionysos && ((string?)dionysos["url"])?.StartsWith('/') == true)
                dionysos["url"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}{dionysos["url"]}";
            return Results.Json(plan);
        });
        app.MapPost("/agents/ingest", (HttpContext ctx, JsonObject body) =>
        {
            if (!Authorized(ctx)) return Fail(401, "에이전트 키가 올바르지 않습니다.");
            var received = body["rows"]?.AsArray().Count ?? 0;
            Ingested.AddOrUpdate((string?)body["table"] ?? "", received, (_, n) => n + received);
            return Results.Json(new { received });
        });
        app.MapPost("/agents/errors", (JsonObject body) =>
        {
            Errors.Enqueue(body);
            return Results.NoContent();
        });
        app.MapGet("/stub/ingested", () => Results.Json(Ingested));
        app.MapGet("/stub/errors", () => Results.Json(Errors));
        app.MapGet("/stub/consents", () => Results.Json(Consents));
    }
}
