// STAND-IN UPDATE SERVER for QuaneTia, for local testing only: it is not the real update server.
// It builds the signed update manifest from its arguments, signs it with the STAND-IN Ed25519 key
// (stand-in-signing-key.txt, whose public half is UpdateSigningPublicKey in QuaneTia.Core) and
// serves, over plain HTTP on 127.0.0.1:
//   GET /updates/manifest.json   the signed manifest UpdateClient fetches
//   GET /updates/<file name>     the download file itself
//
// Usage: dotnet run --project stubs/update-server -- <port> <version> <file> [notes] [download-url]
// Point the program at it with QUANETIA_UPDATE_MANIFEST_URL=http://127.0.0.1:<port>/updates/manifest.json
// (or that address as the first line of %APPDATA%\QuaneTia\update-manifest-url.txt).
//
// The program only accepts an https download address, so the manifest names [download-url] when
// given, else the https form of this server's own file address (https://127.0.0.1:<port>/updates/
// <file name>). This server answers plain HTTP only; the https address works once a TLS front serves
// that path, or pass the https address where the file really lives.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

if (args.Length < 3 || !int.TryParse(args[0], out var port) || !Version.TryParse(args[1], out _) || !File.Exists(args[2]))
{
    Console.Error.WriteLine("usage: update-server <port> <version> <existing file> [notes] [https download-url]");
    return 2;
}

var version = args[1];
var filePath = Path.GetFullPath(args[2]);
var fileName = Path.GetFileName(filePath);
var notes = args.Length > 3 ? args[3] : "";
var downloadUrl = args.Length > 4 ? args[4] : $"https://127.0.0.1:{port}/updates/{Uri.EscapeDataString(fileName)}";

// The payload carries the fields SignedManifestVerifier reads; the hash is taken from the file.
byte[] sha256;
using (var stream = File.OpenRead(filePath))
    sha256 = SHA256.HashData(stream);
var payload = JsonSerializer.SerializeToUtf8Bytes(new
{
    product = "QuaneTia",
    version,
    downloadUrl,
    notes,
    sha256 = Convert.ToHexStringLower(sha256),
    fileName,
    issuedAt = DateTimeOffset.UtcNow,
});

// The key file holds comment lines and one base64 line: the raw 32-byte Ed25519 private key.
var keyLine = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "stand-in-signing-key.txt"))
    .Last(line => line.Length > 0 && !line.StartsWith('#'));
var signer = new Ed25519Signer();
signer.Init(true, new Ed25519PrivateKeyParameters(Convert.FromBase64String(keyLine.Trim()), 0));
signer.BlockUpdate(payload, 0, payload.Length);
var manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
{
    signedPayload = Convert.ToBase64String(payload),
    signature = Convert.ToBase64String(signer.GenerateSignature()),
}));

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in update server: http://127.0.0.1:{port}/updates/manifest.json offers {version} ({fileName}); Ctrl+C stops it.");

while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url?.AbsolutePath ?? "";
    Console.WriteLine($"{context.Request.HttpMethod} {path}");
    var response = context.Response;
    try
    {
        if (path == "/updates/manifest.json")
        {
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(manifest);
        }
        else if (Uri.UnescapeDataString(path) == "/updates/" + fileName)
        {
            response.ContentType = "application/octet-stream";
            await using var file = File.OpenRead(filePath);
            response.ContentLength64 = file.Length;
            await file.CopyToAsync(response.OutputStream);
        }
        else
        {
            response.StatusCode = 404;
        }
    }
    catch (HttpListenerException ex)
    {
        Console.WriteLine($"  client went away: {ex.Message}");
    }
    finally
    {
        response.Close();
    }
}
