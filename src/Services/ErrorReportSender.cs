using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyvevio.DirScan.Models;

namespace Cyvevio.DirScan.Services;

/// <summary>
/// Structured crash report.
/// </summary>
internal sealed record ErrorReport
{
    public DateTimeOffset OccurredAt { get; init; }
    public string Message { get; init; } = "";
    public string ErrorType { get; init; } = "";
    public string Cause { get; init; } = "";
    public string Detail { get; init; } = "";
    public string RecentLog { get; init; } = "";
    public string AgentVersion { get; init; } = "";
    public string Os { get; init; } = "";
    public string Erp { get; init; } = "";
}

/// <summary>
/// Fixed-window admission cap for error reports.
/// </summary>
internal sealed class RateCap
{
    private readonly int _max;
    private readonly TimeSpan _window;
    private readonly object _gate = new();
    private DateTime _start = DateTime.MinValue;
    private int _count;

    public RateCap(int max, TimeSpan window)
    {
        _max = max;
        _window = window;
    }

    /// <summary>
    /// Admit up to <c>max</c> events per <c>window</c>. A new window starts
    /// with the first event after the previous window has elapsed.
    /// </summary>
    public bool Admit(DateTime now)
    {
        lock (_gate)
        {
            // A window opens on the first call after the previous one elapses, not on fixed
            // boundaries; the initial MinValue start makes the first call always open one. With
            // max 3 and a one-minute window, calls at 0s, 10s, 20s, 30s give true, true, true,
            // false.
            if (now - _start >= _window) { _start = now; _count = 0; }
            // The count keeps rising past max while rejecting, so no overflow occurs before the
            // window resets.
            return ++_count <= _max;
        }
    }
}

/// <summary>
/// Admits a report through one <see cref="RateCap"/>, fills it and posts it to the server's
/// /agents/errors. Sending never throws; a failure is only logged.
/// </summary>
internal static class ErrorReportSender
{
    /// <summary>At most five reports in ten minutes; tests may put in a fresh cap.</summary>
    internal static RateCap Cap = new(5, TimeSpan.FromMinutes(10));

    public static async Task SendAsync(Exception ex)
    {
        try
        {
            if (!Cap.Admit(DateTime.UtcNow))
            {
                Log.Warn("오류 보고 한도를 넘어 보내지 않았습니다: " + ex.Message);
                return;
            }
            var settings = State.SettingsStore.Load();
            var report = new ErrorReport
            {
                OccurredAt = DateTimeOffset.UtcNow,
                Message = ex.Message,
                ErrorType = ex.GetType().FullName ?? ex.GetType().Name,
                Cause = ex.InnerException is null ? "" : Errs.Flatten(ex.InnerException),
                Detail = ex.StackTrace ?? "",
                RecentLog = Log.Recent(),
                AgentVersion = typeof(ErrorReportSender).Assembly.GetName().Version?.ToString() ?? "",
                Os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                Erp = settings.Erp ?? "",
            };
            await new AgentApi(settings).PostErrorAsync(report);
        }
        catch (Exception sendError)
        {
            Log.Warn("오류 보고를 보내지 못했습니다: " + Errs.Flatten(sendError));
        }
    }
}
