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
