using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Licensing;

/// <summary>
/// Pro is unlocked only by a record holding the licence service's answer to an accepted code;
/// there is no trial and no offline key. The service's address is the CYRERA_LICENSE_SERVICE
/// environment variable.
/// </summary>
public sealed class WindowsLicensing
{
    public const string ServiceSetting = "CYRERA_LICENSE_SERVICE";
    private static readonly string[] Refusals = ["license_invalid_code", "license_unavailable", "license_request_failed", "license_revoked",
        "license_not_activated", "device_limit_reached", "device_authentication_failed", "client_not_allowed", "rate_limited"];
    private readonly ILicenseStore store;
    private readonly string? service;

    internal WindowsLicensing(ILicenseStore store, string? service) { this.store = store; this.service = service; }

    public static WindowsLicensing Create() => new(new ProtectedLicenseStore(Path.Combine(ProbeStore.DesktopRoot, "license.bin")),
        Environment.GetEnvironmentVariable(ServiceSetting));

    public void RequirePro() { if (!store.Read().Activated) throw new ProbeException("pro_activation_required"); }

    public void RequireActivatedPro() { if (!store.Read().Activated) throw new ProbeException("shortcut_pro_required"); }

    /// <summary>
    /// The service answers an accepted code with {"activation": "..."} and a refusal with
    /// {"error": "code"}; a refusal code this client does not know counts as an invalid answer.
    /// </summary>
    public async Task ActivateAsync(string code, CancellationToken token)
    {
        code = code.Trim();
        if (code.Length == 0) throw new LicenseException("license_invalid_code");
        if (!Uri.TryCreate(service, UriKind.Absolute, out var address) || address.Scheme is not ("https" or "http"))
            throw new LicenseException("license_network_unavailable");
        var record = store.Read();
        var device = record.Device.Length > 0 ? record.Device : Guid.NewGuid().ToString("N");
        Answer? answer;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await client.PostAsJsonAsync(address, new { code, device, client = "windows" }, token);
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new LicenseException("rate_limited");
            try { answer = await response.Content.ReadFromJsonAsync<Answer>(token); }
            catch (JsonException) { throw new LicenseException("license_invalid_response"); }
            if (!response.IsSuccessStatusCode)
                throw new LicenseException(answer?.Error is { } error && Refusals.Contains(error) ? error : "license_invalid_response");
        }
        catch (Exception error) when (error is HttpRequestException || (error is TaskCanceledException && !token.IsCancellationRequested))
        { throw new LicenseException("license_network_unavailable"); }
        if (answer?.Activation is not { Length: > 0 } activation) throw new LicenseException("license_invalid_response");
        store.Write(record with { Device = device, Activation = activation });
    }

    private sealed record Answer(string? Activation, string? Error);
}
