using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.Erp.PlatformXml;
using Cyvevio.DirScan.Services.State;
using Xunit;

namespace Cyvevio.DirScan.Tests;

public sealed class DionysosTests(StandIns standIns) : AgentTest(standIns)
{
    /// <summary>What an ERP client's capture would hand in on its host: the user's logged-in session.</summary>
    private sealed class CapturedSession(string cookie) : IDionysosSessionProvider
    {
        public bool Invalidated;
        public Task<string?> AcquireCookieAsync(TimeSpan timeout) => Task.FromResult<string?>(cookie);
        public Task<IReadOnlyDictionary<string, string>> AcquireGlobalsAsync(TimeSpan timeout) =>
            Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string> { ["gv_dbUid"] = "DB0001" });
        public Task<IReadOnlyList<string>> AcquireNodeCodesAsync(TimeSpan timeout) =>
            Task.FromResult<IReadOnlyList<string>>(["N01", " ", "N01", "N02"]);
        public void Invalidate() => Invalidated = true;
    }

    private async Task<string> Login()
    {
        using var response = await Http.PostAsync(Stubs.BaseUrl + "/dionysos/login", null);
        return (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["cookie"]!;
    }

    private async Task PairedWithDionysos()
    {
        await Pair();
        Update(s => s.Erp = "dionysos");
    }

    [Fact]
    public async Task Collect_reads_every_page_through_the_login_session_then_only_from_the_watermark()
    {
        await PairedWithDionysos();
        var collector = new Collector(new CapturedSession(await Login()));
        var before = Stubs.Cyvevio.Ingested.GetValueOrDefault("dio_sales");

        await collector.RunAsync(full: false);
        // Ingested counts add up across the class, hence the difference from before.
        Assert.Equal(7, Stubs.Cyvevio.Ingested["dio_sales"] - before);
        Assert.NotNull(DionysosSessionStore.Load());
        Assert.Equal(["N01", "N02"], NodeCodeStore.Load());
        Assert.Equal("2026-12-08 00:00:00.000", SettingsStore.Load().Watermarks["dio_sales"]);

        // No session is handed in here, so this run works only from the session stored by the
        // first run; it adds 2 rows (9 - 7).
        await new Collector(new NullSessionProvider()).RunAsync(full: false);
        Assert.Equal(9, Stubs.Cyvevio.Ingested["dio_sales"] - before);
    }

    [Fact]
    public async Task An_expired_session_is_dropped_and_a_missing_session_or_plan_section_fails_in_korean()
    {
        await PairedWithDionysos();
        // A cookie the ERP never issued reads as expired: the provider is invalidated and the
        // stored session file deleted.
        var stale = new CapturedSession("JSESSIONID=forgotten-by-the-erp");
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => new Collector(stale).RunAsync(false));
        Assert.Contains("세션이 만료되었습니다", expired.Message);
        Assert.True(stale.Invalidated);
        Assert.False(File.Exists(DionysosSessionStore.PathOverride));
        Assert.False(SettingsStore.Load().LastRunOk);

        // With the stored session gone and no provider, the run must ask the user to log in.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => new Collector(new NullSessionProvider()).RunAsync(false));
        Assert.Contains("로그인한 뒤 다시 시도해 주세요", none.Message);

        var section = Stubs.Cyvevio.Plan["dionysos"];
        // Plan is shared by the class, so the finally puts the section back.
        Stubs.Cyvevio.Plan["dionysos"] = null;
        try
        {
            var unconfirmed = await Assert.ThrowsAsync<InvalidOperationException>(() => new Collector(new NullSessionProvider()).RunAsync(false));
            Assert.Contains("현장 확인(요청 포맷 점검) 후 정식 활성화", unconfirmed.Message);
        }
        finally { Stubs.Cyvevio.Plan["dionysos"] = section; }
    }

    [Fact]
    public void Period_binds_normalise_dates_rewind_months_and_give_the_previous_month()
    {
        // A month-only value falls back to 19000101.
        Assert.Equal("19000101", DionysosPeriodBinds.Yyyymmdd("2024-03"));
        Assert.Equal("20240315", DionysosPeriodBinds.Yyyymmdd("2024-03-15 10:00"));
        // Rewinding 2 months from 2024-03-15 lands on the first of that month, 20240101. 0 months
        // keeps the day.
        Assert.Equal("20240101", DionysosPeriodBinds.IncrementalFrom("2024-03-15", 2));
        Assert.Equal("20240315", DionysosPeriodBinds.IncrementalFrom("2024-03-15", 0));
        Assert.Equal("19000101", DionysosPeriodBinds.IncrementalFrom("", 3));
        // Day 31 of February is clamped to its last day, 2023-02-28. Month-only and 1900-01-01
        // values give no watermark.
        Assert.Equal("2023-02-28 00:00:00.000", DionysosPeriodBinds.ToWatermark("20230231"));
        Assert.Null(DionysosPeriodBinds.ToWatermark("2024-03"));
        Assert.Null(DionysosPeriodBinds.ToWatermark("1900-01-01"));
        // SQL Server의 datetime 열은 DateTime으로 온다: 월/일/년 순 문화권에서도 그 날짜가 watermark가 된다.
        var culture = CultureInfo.CurrentCulture;
        // CurrentCulture is restored in the finally so later tests keep theirs.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal("2026-12-05 00:00:00.000", DionysosPeriodBinds.ToWatermark(new DateTime(2026, 12, 5, 15, 30, 0))); }
        finally { CultureInfo.CurrentCulture = culture; }
        var prev = DionysosPeriodBinds.PrevMonth("20240315");
        // 2024 is a leap year, so the previous month ends on 02-29.
        Assert.Equal(("202402", "2024-02-01", "2024-02-29"), (prev["V_PRE_YYMM"], prev["V_PRE_SDT"], prev["V_PRE_EDT"]));
    }

    [Fact]
    public void Session_codes_and_cookie_headers_are_classified()
    {
        // -200 and 440 both mean expired, and 409 is a duplicate login.
        Assert.Equal(
            [DionysosSessionCodeKind.Normal, DionysosSessionCodeKind.Expired, DionysosSessionCodeKind.Expired,
             DionysosSessionCodeKind.DuplicateLogin, DionysosSessionCodeKind.Other],
            new[] { 0, -200, 440, 409, 500 }.Select(DionysosSessionCodes.Classify));

        // The header name matches in any case, but the value must carry JSESSIONID: "a=1" alone is
        // rejected, as is a null dictionary.
        Assert.True(DionysosSessionCookie.TryExtract(new Dictionary<string, string> { ["Accept"] = "*/*", ["COOKIE"] = "a=1; JSESSIONID=x" }, out var cookie));
        Assert.Equal("a=1; JSESSIONID=x", cookie);
        Assert.False(DionysosSessionCookie.TryExtract(new Dictionary<string, string> { ["cookie"] = "a=1" }, out _));
        Assert.False(DionysosSessionCookie.TryExtract(null, out _));
    }

    [Fact]
    public void Session_and_node_stores_keep_only_whole_records()
    {
        DionysosSessionStore.Save("JSESSIONID=abc", new Dictionary<string, string> { ["gv_dbUid"] = "DB0001" });
        var session = DionysosSessionStore.Load()!;
        Assert.Equal(("JSESSIONID=abc", "DB0001"), (session.Cookie, session.Globals["gv_dbUid"]));
        // A record with no globals is not saved, so the earlier cookie stays.
        DionysosSessionStore.Save("JSESSIONID=other", new Dictionary<string, string>());
        Assert.Equal("JSESSIONID=abc", DionysosSessionStore.Load()!.Cookie);
        // Text that was not protected loads as null rather than throwing.
        File.WriteAllText(DionysosSessionStore.PathOverride!, "not protected text");
        Assert.Null(DionysosSessionStore.Load());

        // Blanks and duplicates are dropped and first-seen order kept. The comparison is
        // case-sensitive, so A and a both stay.
        NodeCodeStore.Save(["B", "", "A", "B", "a"]);
        Assert.Equal(["B", "A", "a"], NodeCodeStore.Load());
        // A list with nothing but blanks leaves the saved list untouched.
        NodeCodeStore.Save([" "]);
        Assert.Equal(["B", "A", "a"], NodeCodeStore.Load());
    }

    [Fact]
    public void A_written_request_parses_back_with_declared_columns_only()
    {
        var cfg = new DionysosServiceConfig { FspAction = "default", FspCmd = "search" };
        var svc = new DionysosService { SqlId = "sales.selectList", InDatasetName = "ds_search", SearchParams = new() { ["FROM_DT"] = "x" }, WatermarkParam = "FROM_DT" };
        var parsed = PlatformXmlParser.Parse(PlatformXmlRequestWriter.Write(cfg, svc, "20261201", 2, 50, new Dictionary<string, string> { ["gv_dbUid"] = "DB0001" }));

        Assert.Equal("search", parsed.Scalars["fsp_cmd"]);
        Assert.Equal("DB0001", parsed.Scalars["gv_dbUid"]);
        Assert.Equal("20261201", parsed.Datasets[0].Rows[0]["FROM_DT"]);
        var cmd = parsed.Datasets[1].Rows[0];
        Assert.Equal(("sales.selectList", "2", "50"), (cmd["SQL_ID"], cmd["PAGE_NO"], cmd["PAGE_SIZE"]));
        // TX_NAME is declared but never set, so it comes back null.
        Assert.Null(cmd["TX_NAME"]);

        var reply = PlatformXmlParser.Parse("<Root><Dataset id=\"ds\"><ColumnInfo><Column id=\"A\"/><Column id=\"B\" size=\"x\"/></ColumnInfo>"
            + "<Rows><Row><Col id=\"A\">1</Col><Col id=\"Z\">9</Col></Row></Rows></Dataset></Root>");
        // A size that is not a number reads as 0.
        Assert.Equal(0, reply.Datasets[0].Columns[1].Size);
        // The undeclared column Z is dropped, and the declared B with no value is null.
        Assert.Equal(new Dictionary<string, object?> { ["A"] = "1", ["B"] = null }, reply.Datasets[0].Rows[0]);
    }
}
