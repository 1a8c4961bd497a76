using System.Net.Http;

namespace Cyvevio.DirScan.Services.Enroll;

/// <summary>A pairing ticket with its tenant and expiry.</summary>
public sealed record PairingClaim(string Ticket, string TenantSlug, string ExpiresAt);
/// <summary>A claim poll reply.</summary>
public sealed record PairingStatus(string Status);
/// <summary>페어링 완료로 받은 에이전트 키.</summary>
public sealed record EnrollResponse(string AgentKey, string ExpiresAt, string TenantSlug);
