// Stand-in licence server for QuaneTia (a local test double, not the real licence server).
// It answers the two requests of QuaneTia.Core.Licensing.LicenseClient and ALWAYS refuses:
// every key check is "invalid_key", every trial has ended. It signs nothing and knows no key.
//
//   dotnet run --project stubs/licence-server -- <port>
//   then point the client at it: QUANETIA_LICENSE_SERVER=http://127.0.0.1:<port>/
//
// POST /api/license/activate  {key, deviceFingerprint, nonce}  ->  {"status":"invalid_key"}
// POST /api/trial/status      {deviceFingerprint}              ->  {startedAt, expiresAt, expired: true, serverNow}
// Anything else gets 404.

using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 1 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: LicenceServer <port>");
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Refusing licence server on http://127.0.0.1:{port}/ (Ctrl+C to stop)");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    string path = context.Request.Url?.AbsolutePath ?? "";
    object? answer = context.Request.HttpMethod != "POST" ? null : path switch
    {
        "/api/license/activate" => new { status = "invalid_key" },
        "/api/trial/status" => TrialEnded(DateTimeOffset.UtcNow),
        _ => null,
    };
    Console.WriteLine($"{context.Request.HttpMethod} {path} -> {(answer is null ? "404" : "refused")}");

    context.Response.StatusCode = answer is null ? 404 : 200;
    if (answer is not null)
    {
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(body);
    }
    context.Response.Close();
}

// A 24-hour trial that started 25 hours ago: over an hour before this answer.
static object TrialEnded(DateTimeOffset now) => new
{
    startedAt = now.AddHours(-25),
    expiresAt = now.AddHours(-1),
    expired = true,
    serverNow = now,
};
