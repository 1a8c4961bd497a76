using Cyvevio.DirScan.Models;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.State;

namespace Cyvevio.DirScan.Services;

/// <summary>
/// 수집 한 번: 계획을 받아 계획된 테이블(또는 디오니소스 서비스)을 읽기 전용으로 읽어 올리고, 새 watermark와
/// 마지막 수집 결과를 설정에 남긴다.
/// </summary>
public sealed class Collector
{
    private readonly IDionysosSessionProvider _sessions;

    public Collector(IDionysosSessionProvider sessions) { _sessions = sessions; }

    private sealed record Job(string Name, string? WatermarkColumn, Func<string?, Task<List<Dictionary<string, object?>>>> Read);

    /// <summary>
    /// full이면 watermark 없이 전부 읽는다. 실패하면 기록하고 보고한 뒤 예외를 그대로 던진다.
    /// </summary>
    public async Task RunAsync(bool full, IProgress<TableProgress>? progress = null)
    {
        var settings = SettingsStore.Load();
        var tables = new List<TableProgress>();
        long rows = 0;
        string? error = null;
        Log.Info(full ? "전체 수집 시작" : "수집 시작");
        try
        {
            if (string.IsNullOrEmpty(settings.AgentKey))
                throw new InvalidOperationException("이 PC가 아직 Cyvevio 서버에 연결되지 않았습니다. 먼저 PC 연결을 완료해 주세요.");
            var api = new AgentApi(settings);
            var plan = await api.GetPlanAsync();
            var jobs = Jobs(settings, plan);
            foreach (var job in jobs)
            {
                tables.Add(new TableProgress(job.Name));
                progress?.Report(tables[^1]);
            }
            for (var i = 0; i < jobs.Count; i++)
            {
                var (job, p) = (jobs[i], tables[i]);
                p.Status = TableProgressStatus.Running;
                var since = full ? null : settings.Watermarks.GetValueOrDefault(job.Name);
                var data = await job.Read(since);
                await api.IngestAsync(job.Name, full, data);
                var watermark = job.WatermarkColumn is null ? null : data
                    .Select(r => DionysosPeriodBinds.ToWatermark(r.GetValueOrDefault(job.WatermarkColumn)))
                    .Where(w => w is not null).Max(StringComparer.Ordinal);
                if (watermark is not null) settings.Watermarks[job.Name] = watermark;
                p.Rows = data.Count;
                p.Status = TableProgressStatus.Done;
                rows += data.Count;
            }
            Log.Info($"수집 완료: {tables.Count}개 테이블, {rows}행");
        }
        catch (Exception ex)
        {
            foreach (var p in tables.Where(t => t.Status == TableProgressStatus.Running))
                p.Status = TableProgressStatus.Failed;
            error = Errs.Flatten(ex);
            Log.Error("수집 실패: " + error);
            await ErrorReportSender.SendAsync(ex);
            throw;
        }
        finally
        {
            // 수집 중에 바뀌었을 수 있는 다른 설정은 그대로 두고, 수집 결과만 덮어쓴다.
            var latest = SettingsStore.Load();
            latest.Watermarks = settings.Watermarks;
            latest.LastRunAt = DateTimeOffset.UtcNow;
            latest.LastRunOk = error is null;
            latest.LastRunError = error;
            latest.LastRunRows = rows;
            latest.LastRunTables = tables.Count(t => t.Status == TableProgressStatus.Done);
            SettingsStore.Save(latest);
        }
    }

    private List<Job> Jobs(AgentSettings settings, AgentPlan plan)
    {
        if (settings.Erp == "dionysos")
        {
            var cfg = plan.Dionysos
                ?? throw new InvalidOperationException("디오니소스 수집은 최초 1회 현장 확인(요청 포맷 점검) 후 정식 활성화됩니다.");
            var client = new DionysosClient(_sessions);
            return cfg.Services.Select(s => new Job(s.Name, s.WatermarkColumn, since => client.ReadAsync(cfg, s, since))).ToList();
        }
        if (settings.Erp == "suho" && settings.Suho is not null)
        {
            var db = new SuhoDatabase(settings.Suho);
            return plan.Tables.Select(t => new Job(t.Name, t.WatermarkColumn, since => db.ReadTableAsync(t.Name, t.WatermarkColumn, since))).ToList();
        }
        throw new InvalidOperationException("ERP 연결이 아직 설정되지 않았습니다. ERP 연결 탭에서 먼저 연결해 주세요.");
    }
}
