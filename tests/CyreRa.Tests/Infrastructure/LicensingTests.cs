/*
 * Checks that every refused or failed activation leaves Pro locked and writes no license record.
 * Each case starts a one-shot HttpListener on a free loopback port that replies with a fixed
 * status and JSON body. It points WindowsLicensing at that address and expects ActivateAsync to
 * throw a LicenseException carrying the code mapped from that reply. In the zero-status case the
 * listener is never started, so the request cannot connect at all.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Licensing;
namespace CyreRa.Tests.Infrastructure;

// The record lives in a temporary folder and the service setting names a listener on 127.0.0.1 that
// answers like stubs/LicenseService, so neither the user's record nor any outside address is touched.
public sealed class LicensingTests : IDisposable {
    readonly TempFolder temp = new();
    public void Dispose() => temp.Dispose();

    /// <summary>
    /// The store file sits under a "CyreRa" folder in the temporary folder; the test later requires
    /// that this folder was never created, which proves nothing was saved.
    /// </summary>
    WindowsLicensing Licensing(string? service) => new(new ProtectedLicenseStore(temp.Combine("CyreRa", "license.bin")), service);

    static void RequireLocked(WindowsLicensing licensing) {
        Assert.Equal("pro_activation_required", Assert.Throws<ProbeException>(licensing.RequirePro).Code);
        Assert.Equal("shortcut_pro_required", Assert.Throws<ProbeException>(licensing.RequireActivatedPro).Code);
    }

    /// <summary>
    /// The second row shows that an error name the client does not recognise maps to
    /// license_invalid_response, and so does a 200 reply without a grant.
    /// </summary>
    [Theory]
    [InlineData(403, """{"error":"license_unavailable"}""", "license_unavailable")]
    [InlineData(403, """{"error":"license_granted_anyway"}""", "license_invalid_response")]
    [InlineData(429, "{}", "rate_limited")]
    [InlineData(200, "{}", "license_invalid_response")]
    [InlineData(0, "", "license_network_unavailable")]
    public async Task RefusedActivationLeavesProLocked(int status, string answer, string code) {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        // With status 0 the prefix is registered but the listener is never started, so nothing
        // answers on the port and the failure has to surface as license_network_unavailable.
        if (status != 0) listener.Start();
        string? request = null;
        var serve = status == 0 ? Task.CompletedTask : Task.Run(async () => {
            var context = await listener.GetContextAsync();
            using (var reader = new StreamReader(context.Request.InputStream)) request = await reader.ReadToEndAsync();
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
            context.Response.Close();
        });
        var licensing = Licensing($"http://127.0.0.1:{port}/");
        var error = await Assert.ThrowsAsync<LicenseException>(() => licensing.ActivateAsync(" ABCD-EFGH ", CancellationToken.None));
        await serve;
        Assert.Equal(code, error.Code);
        // The key is sent trimmed: " ABCD-EFGH " must reach the server as "ABCD-EFGH" inside the
        // JSON body.
        if (status != 0) Assert.Contains("\"code\":\"ABCD-EFGH\"", request);
        RequireLocked(licensing);
        Assert.False(Directory.Exists(temp.Combine("CyreRa")));
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port, and the probe is stopped before
    /// returning so the HttpListener can bind the same port.
    /// </summary>
    static int FreePort() {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }
}
