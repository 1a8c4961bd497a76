using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Enroll;
using Cyvevio.DirScan.Services.State;
using Cyvevio.DirScan.ViewModels;
using Xunit;

namespace Cyvevio.DirScan.Tests;

public sealed class ConnectTests(StandIns standIns) : AgentTest(standIns)
{
    private ConnectViewModel ManualForm(string password, ConnectViewModel? vm = null)
    {
        vm ??= new ConnectViewModel();
        (vm.ManualServer, vm.ManualPort, vm.ManualUser, vm.ManualPassword) = ("127.0.0.1", Stubs.Sql.Port.ToString(), "suho_reader", password);
        return vm;
    }

    [Fact]
    public async Task Manual_search_lists_the_databases_and_confirming_saves_the_connection()
    {
        var vm = ManualForm("Suho!2026");
        await vm.Loaded;
        Assert.True(vm.IsChoosingErp);
        await vm.SearchManualCommand.ExecuteAsync(null);

        Assert.Null(vm.ManualError);
        var candidate = Assert.Single(vm.Candidates);
        Assert.Equal("shho001", candidate.ConnectionTitle);
        Assert.True(vm.HasCandidates);
        Assert.False(vm.HasNoCandidates);
        vm.ConfirmCandidateCommand.Execute(null);
        Assert.True(vm.IsResultSuccess);

        var saved = SettingsStore.Load();
        Assert.Equal("suho", saved.Erp);
        Assert.Equal("Suho!2026", saved.Suho!.Password);
        // Load gives the password back, yet the file must not hold it in plain text.
        Assert.DoesNotContain("Suho!2026", File.ReadAllText(SettingsStore.PathOverride!));

        var reloaded = new ConnectViewModel();
        await reloaded.Loaded;
        Assert.True(reloaded.HasSavedConnection);
        // Saved servers use SQL Server's "host,port" form.
        Assert.Equal($"127.0.0.1,{Stubs.Sql.Port}", reloaded.SavedServer);
        Assert.Equal("shho001", reloaded.SavedDatabase);
        await reloaded.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(reloaded.IsResultSuccess, reloaded.ResultMessage);

        // A saved 수호천사 connection locks the change of ERP and offers the way back.
        reloaded.ChangeErpCommand.Execute(null);
        Assert.True(reloaded.IsChoosingErp);
        Assert.True(reloaded.IsErpChangeLocked);
        Assert.True(reloaded.HasExistingConnection);
        // While the ERP change is locked, Dionysos cannot be chosen.
        Assert.False(reloaded.ChooseDionysosCommand.CanExecute(null));
        reloaded.BackToExistingCommand.Execute(null);
        Assert.True(reloaded.HasSavedConnection);
    }

    [Fact]
    public async Task Selecting_the_run_tab_after_confirming_a_connection_shows_the_new_erp()
    {
        await Pair();
        var main = new MainWindowViewModel(new LiveEnrollmentFlow(new CyvevioBridge()));
        main.SelectedTab = 1;
        var connect = ManualForm("Suho!2026", main.Connect);
        await connect.Loaded;
        connect.ManualDatabase = "SHHO001"; // SQL Server compares database names without regard to case.
        await connect.SearchManualCommand.ExecuteAsync(null);
        connect.ConfirmCandidateCommand.Execute(null);
        // The run tab keeps its old state until it is selected again.
        Assert.Equal("ERP 미연결", main.Run!.SourceName);

        main.SelectedTab = 0;
        Assert.Equal("수호천사", main.Run.SourceName);
        Assert.Equal("shho001", main.Run.TargetSchema);
        // Selecting the tab started the refresh; this waits for it.
        await main.Run.RefreshCommand.ExecutionTask!;
        Assert.Equal(["customers", "sales"], main.Run.TablePlans);
    }

    [Fact]
    public async Task A_wrong_password_shows_the_login_failure_and_no_candidate()
    {
        var vm = ManualForm("wrong");
        await vm.SearchManualCommand.ExecuteAsync(null);
        Assert.Contains("Login failed for user 'suho_reader'", vm.ManualError);
        Assert.Empty(vm.Candidates);
        Assert.True(vm.HasNoCandidates);
        Assert.False(vm.ConfirmCandidateCommand.CanExecute(null));
    }
}
