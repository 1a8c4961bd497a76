using System.Text.Json;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Enroll;
using Cyvevio.DirScan.Services.State;
using Cyvevio.DirScan.ViewModels;
using Xunit;

namespace Cyvevio.DirScan.Tests;

public sealed class PairingTests(StandIns standIns) : AgentTest(standIns)
{
    [Fact]
    public async Task Pairing_waits_for_approval_then_saves_the_protected_key_and_posts_consent()
    {
        var paired = false;
        var vm = new PairingViewModel(new LiveEnrollmentFlow(new CyvevioBridge()), () => paired = true) { Code = "CYV-7315" };
        // The command is started without awaiting, so the test can check the waiting state. Seeing
        // the tenant slug in the status shows the code was resolved before approval.
        var pairing = vm.PairCommand.ExecuteAsync(null);
        while (vm.StatusText?.Contains("hanbit-pharmacy") != true) await Task.Delay(20);
        Assert.False(paired);
        // Counted before approval, so the final check sees only the consent this pairing posted.
        var consents = Stubs.Cyvevio.Consents.Count;

        await Approve("CYV-7315");
        await pairing;

        Assert.True(paired, vm.ErrorMessage);
        var settings = SettingsStore.Load();
        Assert.StartsWith("agk_", settings.AgentKey);
        Assert.Equal("hanbit-pharmacy", settings.TenantSlug);
        Assert.NotNull(settings.ConsentAt);
        // The raw file is read to show the key is stored protected: the on-disk value must
        // unprotect to the key that Load returns.
        var onDisk = JsonDocument.Parse(File.ReadAllText(SettingsStore.PathOverride!)).RootElement;
        Assert.Equal(settings.AgentKey, SecretProtector.Unprotect(onDisk.GetProperty("agentKey").GetString()!));
        Assert.Equal(consents + 1, Stubs.Cyvevio.Consents.Count);
    }

    [Fact]
    public async Task An_unknown_code_shows_the_servers_detail_and_a_preview_never_pairs()
    {
        var vm = new PairingViewModel(new LiveEnrollmentFlow(new CyvevioBridge()), () => Assert.Fail("paired")) { Code = "NOPE-0000" };
        await vm.PairCommand.ExecuteAsync(null);
        Assert.Equal("연결 코드를 찾을 수 없습니다. 코드를 다시 확인해 주세요.", vm.ErrorMessage);

        var preview = new PairingViewModel(new PreviewEnrollmentFlow(), () => Assert.Fail("paired")) { Code = "CYV-2048" };
        await preview.PairCommand.ExecuteAsync(null);
        Assert.Equal("미리보기에서는 실제 PC를 연결하지 않습니다.", preview.ErrorMessage);
        // Neither the unknown code nor the preview may leave an agent key saved.
        Assert.Null(SettingsStore.Load().AgentKey);
    }
}
