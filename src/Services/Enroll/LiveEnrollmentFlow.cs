/*
 * Pairs this PC with the server through a three-step exchange: Claim sends the pairing code and
 * returns a ticket, Status reports on that ticket, and Complete finishes pairing and stores the
 * returned agent key. Every step goes through Post, which builds the URL from the bridge's current
 * settings. The preview flow answers without any network access.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Cyvevio.DirScan.Models;
using Cyvevio.DirScan.Services.State;

namespace Cyvevio.DirScan.Services.Enroll;

public sealed class LiveEnrollmentFlow : IEnrollmentFlow
{
    /// <summary>
    /// One client shared by every instance, with a 20-second request limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly ICyvevioBridge _bridge;
    public LiveEnrollmentFlow(ICyvevioBridge bridge) { _bridge = bridge; }

    /// <summary>Auth-less call to the pairing endpoints, with failures surfaced in Korean.</summary>
    private async Task<T> Post<T>(string action, object body)
    {
        var settings = await _bridge.SettingsGet();
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(
            settings.ApiBaseUrl.TrimEnd('/') + "/agents/pairing/" + action, content);
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // Uses the server's message only when the error body parses and has a "detail"
            // property; otherwise the generic message is thrown.
            string? detail = null;
            try { detail = JsonDocument.Parse(json).RootElement.GetProperty("detail").GetString(); }
            catch (JsonException) { } catch (KeyNotFoundException) { }
            throw new InvalidOperationException(detail ?? "연결하지 못했습니다. 잠시 후 다시 시도해 주세요.");
        }
        var result = JsonSerializer.Deserialize<T>(json, Json);
        // A body of literal JSON null deserializes to null, so it is rejected here rather than
        // returned.
        if (result is null) throw new InvalidOperationException("서버 응답을 확인하지 못했습니다.");
        return result;
    }

    public async Task<PairingClaim> Claim(string code)
    {
        var settings = await _bridge.SettingsGet();
        return await Post<PairingClaim>("claim",
            new { code, hostname = Environment.MachineName, agentId = settings.AgentId });
    }

    public Task<PairingStatus> Status(string ticket) =>
        Post<PairingStatus>("status", new { ticket });

    public async Task Complete(string ticket)
    {
        // Consent is recorded through the bridge before the server is contacted, so a failure here
        // stops enrollment with nothing saved.
        await _bridge.ConsentRecord();

        var response = await Post<EnrollResponse>("complete", new { ticket });
        SettingsStore.SetEnrollment(response.AgentKey, response.ExpiresAt, response.TenantSlug);

        // Reloaded after SetEnrollment so the consent post reads the stored settings.
        var settings = SettingsStore.Load();
        try { await Consent.ConsentClient.PostConsentAsync(settings.ApiBaseUrl, response.AgentKey, 1, null); }
        catch (Exception ex) { Log.Warn("post-enroll consent record failed: " + Errs.Flatten(ex)); }
    }
}

public sealed class PreviewEnrollmentFlow : IEnrollmentFlow
{
    public Task<PairingClaim> Claim(string code) =>
        Task.FromException<PairingClaim>(new InvalidOperationException("미리보기에서는 실제 PC를 연결하지 않습니다."));
    /// <summary>
    /// Always reports waiting, so polling in preview never advances to completion.
    /// </summary>
    public Task<PairingStatus> Status(string ticket) => Task.FromResult(new PairingStatus("WAITING_APPROVAL"));
    public Task Complete(string ticket) =>
        Task.FromException(new InvalidOperationException("미리보기에서는 실제 PC를 연결하지 않습니다."));
}
