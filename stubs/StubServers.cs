// Starts the three stand-ins together (Cyvevio server and 디오니소스 web ERP on one HTTP port, the SQL
// Server stand-in on its own TDS port), for `dotnet run --project stubs` and in-process for tests.
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class StubServers : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }
    public CyvevioStub Cyvevio { get; }
    public DionysosStub Dionysos { get; }
    public SqlServerStub Sql { get; }

    private StubServers(WebApplication app, string baseUrl, CyvevioStub cyvevio, DionysosStub dionysos, SqlServerStub sql)
    {
        (_app, BaseUrl, Cyvevio, Dionysos, Sql) = (app, baseUrl, cyvevio, dionysos, sql);
    }

    /// <summary>Starts every stand-in on loopback; port 0 takes a free one.</summary>
    public static async Task<StubServers> StartAsync(int httpPort = 0, int sqlPort = 0)
    {
        var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "stub-data.json")))!.AsObject();
        var logins = data["sqlLogins"]!.AsObject().ToDictionary(kv => kv.Key, kv => (string)kv.Value!);
        var sql = SqlServerStub.Start(dataDir, sqlPort, logins);

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var cyvevio = new CyvevioStub(data);
        cyvevio.Map(app);
        var dionysos = new DionysosStub(data, cyvevio);
        dionysos.Map(app);
        app.MapPost("/stub/sql/stop", async () => { await sql.DisposeAsync(); return Results.NoContent(); });
        await app.StartAsync();
        return new StubServers(app, app.Urls.First(), cyvevio, dionysos, sql);
    }

    /// <summary>Until Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await Sql.DisposeAsync();
        await _app.DisposeAsync();
    }
}
