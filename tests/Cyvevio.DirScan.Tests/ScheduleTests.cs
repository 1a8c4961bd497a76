using Cronos;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Erp;
using Cyvevio.DirScan.Services.State;
using Cyvevio.DirScan.ViewModels;
using Xunit;

namespace Cyvevio.DirScan.Tests;

public sealed class ScheduleTests(StandIns standIns) : AgentTest(standIns)
{
    /// <summary>
    /// With startTimer off, schedule ticks happen only through the test's own TickAsync calls.
    /// </summary>
    private static RunViewModel Run() => new(new Collector(new NullSessionProvider()), startTimer: false);

    [Fact]
    public void Applying_a_preset_saves_the_cron_and_shows_the_next_run()
    {
        var vm = Run();
        vm.SelectedCron = vm.CronPresets.Single(p => p.Cron == "0 9 * * *");
        Assert.True(vm.HasCronPreview);
        vm.ApplyCronCommand.Execute(null);

        Assert.Equal("0 9 * * *", SettingsStore.Load().Cron);
        Assert.True(vm.HasCronStatus);
        Assert.Equal("매일 오전 9시", vm.ScheduleText);
        // The expected next run is computed from local time now, the same way the view model is
        // expected to compute it.
        var next = CronExpression.Parse("0 9 * * *").GetNextOccurrence(DateTimeOffset.Now, TimeZoneInfo.Local)!.Value;
        Assert.Equal(next.ToString("yyyy-MM-dd HH:mm"), vm.NextRunText);
    }

    [Fact]
    public void A_custom_cron_is_previewed_and_an_invalid_one_errors_and_is_not_saved()
    {
        var vm = Run();
        vm.ClearCronCommand.Execute(null);
        Assert.True(vm.IsCustomSchedule);
        vm.CustomCron = "*/5 * * * *";
        Assert.True(vm.HasCronPreview);
        Assert.False(vm.HasCronError);

        // 61 is outside the minute range of 0–59, so this expression must fail to parse.
        vm.CustomCron = "61 * * * *";
        Assert.True(vm.HasCronError);
        Assert.False(vm.HasCronPreview);
        // Applying while the cron is invalid must save nothing and leave no next run.
        vm.ApplyCronCommand.Execute(null);
        Assert.Null(SettingsStore.Load().Cron);
        Assert.Equal("예정 없음", vm.NextRunText);
    }

    [Fact]
    public async Task A_plan_cron_makes_the_schedule_managed()
    {
        await Pair();
        // The plan stub is shared, so the finally block resets it. Otherwise later tests would see
        // a managed schedule.
        Stubs.Cyvevio.Plan["cron"] = "30 2 * * *";
        try
        {
            var vm = Run();
            await vm.RefreshCommand.ExecuteAsync(null);
            Assert.True(vm.IsManaged);
            Assert.False(vm.CanEditSchedule);
            Assert.Equal("30 2 * * *", vm.ScheduleText);
            // A managed schedule must ignore a locally applied preset.
            vm.SelectedCron = vm.CronPresets[0];
            vm.ApplyCronCommand.Execute(null);
            Assert.Null(SettingsStore.Load().Cron);
        }
        finally { Stubs.Cyvevio.Plan["cron"] = null; }
    }

    [Fact]
    public async Task The_timer_starts_an_incremental_run_once_the_schedule_is_due()
    {
        await Pair();
        Update(s => { s.Erp = "suho"; s.Suho = StandInSql(); s.Cron = "* * * * *"; });
        var vm = Run();
        var before = Stubs.Cyvevio.Ingested.GetValueOrDefault("sales");

        // The first tick at the current time must not run yet.
        await vm.TickAsync(DateTimeOffset.Now);
        Assert.Null(SettingsStore.Load().LastRunAt);

        // Two minutes later the every-minute schedule is due, so a run happens. It must ingest
        // exactly 5 sales rows.
        await vm.TickAsync(DateTimeOffset.Now.AddMinutes(2));
        Assert.True(SettingsStore.Load().LastRunOk);
        Assert.Equal(5, Stubs.Cyvevio.Ingested["sales"] - before);
    }
}
