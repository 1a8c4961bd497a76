namespace Cyvevio.DirScan.Services.Enroll;

/// <summary>페어링 흐름: Claim → Status 확인 → Complete.</summary>
public interface IEnrollmentFlow
{
    Task<PairingClaim> Claim(string code);
    Task<PairingStatus> Status(string ticket);
    Task Complete(string ticket);
}
