using Cyvevio.DirScan.Models;
using Cyvevio.DirScan.Services.State;

namespace Cyvevio.DirScan.Services;

/// <summary>SettingsStore 위의 ICyvevioBridge.</summary>
public sealed class CyvevioBridge : ICyvevioBridge
{
    public Task<AgentSettings> SettingsGet() => Task.FromResult(SettingsStore.Load());

    public Task ConsentRecord()
    {
        var s = SettingsStore.Load();
        s.ConsentAt = DateTimeOffset.UtcNow;
        SettingsStore.Save(s);
        Log.Info("수집 동의 기록");
        return Task.CompletedTask;
    }
}
