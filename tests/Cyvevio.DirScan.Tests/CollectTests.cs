using System.Net.Sockets;
using System.Text.Json.Nodes;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.State;
using Cyvevio.DirScan.ViewModels;
using Xunit;

namespace Cyvevio.DirScan.Tests;

public sealed class CollectTests(StandIns standIns) : AgentTest(standIns)
{
    private async Task<RunViewModel> PairedWithSuho(int? port = null)
    {
        await Pair();
        var connection = StandInSql();
        connection.Port = port ?? connection.Port;
        Update(s => { s.Erp = "suho"; s.Suho = connection; });
        return new RunViewModel(new Collector(new NullSessionProvider()), startTimer: false);
    }

    /// <summary>Rows the stand-in received per table during <paramref name="run"/>.</summary>
    private async Task<(int Customers, int Sales)> Received(Func<Task> run)
    {
        int Count(string t) => Stubs.Cyvevio.Ingested.GetValueOrDefault(t);
        var (customers, sales) = (Count("customers"), Count("sales"));
        await run();
        return (Count("customers") - customers, Count("sales") - sales);
    }

    [Fact]
    public async Task Collect_now_uploads_every_planned_table_and_records_the_run()
    {
        var vm = await PairedWithSuho();
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(["customers", "sales"], vm.TablePlans);

        // 4 customers plus 5 sales give the "9행" and "2개 테이블" checked below.
        Assert.Equal((4, 5), await Received(() => vm.RunCommand.ExecuteAsync(null)));

        Assert.False(vm.HasError, vm.ErrorMessage);
        Assert.True(vm.IsOk);
        Assert.Equal("9행", vm.RowsText);
        Assert.Equal("2개 테이블", vm.TablesText);
        Assert.Equal("2026-12-05 00:00:00.000", SettingsStore.Load().Watermarks["sales"]);
    }

    [Fact]
    public async Task A_second_run_sends_rows_from_the_watermark_and_a_full_run_sends_all()
    {
        var vm = await PairedWithSuho();
        await vm.RunCommand.ExecuteAsync(null);
        Assert.Equal((1, 2), await Received(() => vm.RunCommand.ExecuteAsync(null)));
        // A full run ignores the watermark, so it sends the same 4 and 5 rows as the first run.
        Assert.Equal((4, 5), await Received(() => vm.FullRunCommand.ExecuteAsync(null)));
    }

    [Fact]
    public async Task A_failed_run_is_recorded_shown_and_reported_once_per_cap()
    {
        // Binding port 0 and then stopping yields a port with no listener, so the SQL connection
        // is refused.
        var closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var vm = await PairedWithSuho(port);
        // One report per hour: the second failed run is still recorded but sends no report, hence
        // reports + 1.
        ErrorReportSender.Cap = new RateCap(1, TimeSpan.FromHours(1));
        var reports = Stubs.Cyvevio.Errors.Count;

        await vm.RunCommand.ExecuteAsync(null);
        await vm.RunCommand.ExecuteAsync(null);

        Assert.True(vm.HasError);
        Assert.True(vm.IsWarn);
        var settings = SettingsStore.Load();
        Assert.False(settings.LastRunOk);
        Assert.Equal(vm.ErrorMessage, settings.LastRunError);
        Assert.Contains("error occurred while establishing a connection", settings.LastRunError);

        Assert.Equal(reports + 1, Stubs.Cyvevio.Errors.Count);
        var report = Stubs.Cyvevio.Errors.Last().AsObject();
        Assert.Contains("error occurred while establishing a connection", (string?)report["message"]);
        Assert.Equal("Microsoft.Data.SqlClient.SqlException", (string?)report["errorType"]);
        Assert.Equal("suho", (string?)report["erp"]);
        Assert.Contains("수집 실패", (string?)report["recentLog"]);
        Assert.False(string.IsNullOrEmpty((string?)report["detail"]));
    }

    [Fact]
    public void RateCap_admits_up_to_max_per_window_then_opens_a_new_window()
    {
        // The window opens at t0. Calls at 0, 10 and 20 s are admitted, 30 s and 59 s are refused,
        // and 60 s starts a new window.
        var cap = new RateCap(3, TimeSpan.FromMinutes(1));
        var t0 = new DateTime(2026, 12, 1, 9, 0, 0);
        Assert.Equal([true, true, true, false],
            new[] { 0, 10, 20, 30 }.Select(s => cap.Admit(t0.AddSeconds(s))));
        Assert.False(cap.Admit(t0.AddSeconds(59)));
        Assert.True(cap.Admit(t0.AddSeconds(60)));
    }
}
