using System.Net.Http.Json;
using Cyvevio.DirScan.Models;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Enroll;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.State;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvevio.DirScan.Tests;

/// <summary>The stand-ins, started in-process once per test class.</summary>
public sealed class StandIns : IAsyncLifetime
{
    public StubServers Stubs { get; private set; } = null!;
    public async Task InitializeAsync() => Stubs = await StubServers.StartAsync();
    public async Task DisposeAsync() => await Stubs.DisposeAsync();
}

/// <summary>Each test gets its own settings folder pointed at the stand-ins.</summary>
public abstract class AgentTest : IClassFixture<StandIns>
{
    protected readonly StubServers Stubs;
    protected readonly string Dir = Directory.CreateTempSubdirectory("agent-test").FullName;
    protected static readonly HttpClient Http = new();

    protected AgentTest(StandIns standIns)
    {
        Stubs = standIns.Stubs;
        // These paths are static, so each test's constructor points them at its own folder. The
        // assembly attribute above turns off parallel tests because of this.
        SettingsStore.PathOverride = Path.Combine(Dir, "settings.json");
        Log.PathOverride = Path.Combine(Dir, "agent.log");
        DionysosSessionStore.PathOverride = Path.Combine(Dir, "dionysos-session.json");
        NodeCodeStore.PathOverride = Path.Combine(Dir, "dionysos-nodes.json");
        // A 50 ms poll keeps pairing waits short in tests.
        PairingViewModelPoll();
        var s = SettingsStore.Load();
        s.ApiBaseUrl = Stubs.BaseUrl;
        SettingsStore.Save(s);
    }

    private static void PairingViewModelPoll() => ViewModels.PairingViewModel.PollInterval = TimeSpan.FromMilliseconds(50);

    protected Task Approve(string code) =>
        Http.PostAsJsonAsync(Stubs.BaseUrl + "/stub/approve", new { code });

    /// <summary>Pairs through LiveEnrollmentFlow, as the pairing screen does.</summary>
    protected async Task Pair()
    {
        var flow = new LiveEnrollmentFlow(new CyvevioBridge());
        var claim = await flow.Claim("CYV-2048");
        await Approve("CYV-2048");
        await flow.Complete(claim.Ticket);
    }

    protected SuhoConnection StandInSql(string password = "Suho!2026") => new()
    {
        Server = "127.0.0.1", Port = Stubs.Sql.Port, User = "suho_reader", Password = password, Database = "shho001",
    };

    protected static void Update(Action<AgentSettings> change)
    {
        var s = SettingsStore.Load();
        change(s);
        SettingsStore.Save(s);
    }
}
