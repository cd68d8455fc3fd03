// Stand-in for the CyreRa licence service, which cannot be had here. It is NOT the real service
// and unlocks nothing: every request is refused with {"error":"license_unavailable"}, which the
// client reports as an invalid or unavailable activation code, so Pro stays locked.
// Run from the repo root: dotnet run --file stubs/LicenseService/LicenseService.cs -- [port]   (8765 when not given)
// Then start CyreRa with CYRERA_LICENSE_SERVICE=http://127.0.0.1:<port>/
using System.Net;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Refusing licence requests on http://127.0.0.1:{port}/ (Ctrl+C to stop)");
var refusal = Encoding.UTF8.GetBytes("{\"error\":\"license_unavailable\"}");
while (true)
{
    var context = await listener.GetContextAsync();
    context.Response.StatusCode = 403;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(refusal);
    context.Response.Close();
}
