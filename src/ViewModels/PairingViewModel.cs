using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cyvevio.DirScan.Services;
using Cyvevio.DirScan.Services.Enroll;

namespace Cyvevio.DirScan.ViewModels;

/// <summary>연결 코드로 이 PC를 서버에 페어링한다: Claim → 승인 대기 → Complete.</summary>
public sealed partial class PairingViewModel : ObservableObject
{
    /// <summary>승인 여부를 다시 묻는 간격.</summary>
    internal static TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly IEnrollmentFlow _flow;
    private readonly Action _onPaired;

    public PairingViewModel(IEnrollmentFlow flow, Action onPaired)
    {
        _flow = flow;
        _onPaired = onPaired;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private string _code = "";

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private bool CanPair() => !string.IsNullOrWhiteSpace(Code);

    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task PairAsync()
    {
        // Clears the previous error so a retry does not show the old message.
        ErrorMessage = null;
        try
        {
            StatusText = "연결을 요청하고 있습니다…";
            // The code is trimmed; CanPair already refuses a code that is empty or only
            // whitespace.
            var claim = await _flow.Claim(Code.Trim());
            StatusText = $"{claim.TenantSlug}에 연결을 요청했습니다. 관리자의 승인을 기다리고 있습니다…";
            // Asks again every PollInterval. Only APPROVED, any status other than
            // WAITING_APPROVAL, or a failing call ends the wait.
            while (true)
            {
                var status = await _flow.Status(claim.Ticket);
                if (status.Status == "APPROVED") break;
                if (status.Status != "WAITING_APPROVAL")
                    throw new InvalidOperationException($"연결 요청이 승인되지 않았습니다. ({status.Status})");
                await Task.Delay(PollInterval);
            }
            // Complete is called only after the status reads APPROVED.
            await _flow.Complete(claim.Ticket);
            StatusText = "연결되었습니다.";
            Log.Info("페어링 완료: " + claim.TenantSlug);
            // Runs only on success; any failure above lands in the catch, and the user stays on
            // the pairing view.
            _onPaired();
        }
        catch (Exception ex)
        {
            StatusText = null;
            // The user sees only the outer message, while the log gets the whole chain from
            // Errs.Flatten.
            ErrorMessage = ex.Message;
            Log.Warn("페어링 실패: " + Errs.Flatten(ex));
        }
    }
}
