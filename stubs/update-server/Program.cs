// STAND-IN UPDATE SERVER for QuaneTia, for local testing only: it is not the real update server.
// It builds the signed update manifest from its arguments, signs it with the STAND-IN Ed25519 key
// (stand-in-signing-key.txt, whose public half is UpdateSigningPublicKey in QuaneTia.Core) and
// serves, over plain HTTP on 127.0.0.1:<port>:
//   GET /updates/manifest.json   the signed manifest UpdateClient fetches
//   GET /updates/<file name>     the download file itself
// and over HTTPS on 127.0.0.1:<port + 1>:
//   GET /updates/<file name>     the same file, at the address the manifest names
//
// Usage: dotnet run --project stubs/update-server -- <port> <version> <file> [notes] [https-download-url]
// Point the program at it with QUANETIA_UPDATE_MANIFEST_URL=http://127.0.0.1:<port>/updates/manifest.json
// (or that address as the first line of %APPDATA%\QuaneTia\update-manifest-url.txt).
//
// The program only accepts an https download address, so the manifest names [https-download-url]
// when given, else https://127.0.0.1:<port + 1>/updates/<file name>. The TLS certificate is a
// self-signed one made at each start for 127.0.0.1 and localhost; its public PEM is written to
// stand-in-tls.pem beside this program (the build output, git-ignored) for the caller to trust.

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

// A fifth argument that is not an https address would make the program refuse the manifest (Malformed).
if (args.Length < 3 || !int.TryParse(args[0], out var port) || !Version.TryParse(args[1], out _) || !File.Exists(args[2])
    || (args.Length > 4 && !(Uri.TryCreate(args[4], UriKind.Absolute, out var given) && given.Scheme == Uri.UriSchemeHttps)))
{
    Console.Error.WriteLine("usage: update-server <port> <version> <existing file> [notes] [https download-url]");
    return 2;
}

var version = args[1];
var filePath = Path.GetFullPath(args[2]);
var fileName = Path.GetFileName(filePath);
var notes = args.Length > 3 ? args[3] : "";
var tlsPort = port + 1;
var downloadUrl = args.Length > 4 ? args[4] : $"https://127.0.0.1:{tlsPort}/updates/{Uri.EscapeDataString(fileName)}";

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

// The self-signed TLS certificate for 127.0.0.1 and localhost. It goes through a PKCS#12 export and
// reload because SslStream cannot serve with the ephemeral key CreateSelfSigned gives (Windows).
using var tlsKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var certificateRequest = new CertificateRequest("CN=QuaneTia stand-in update server", tlsKey, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
certificateRequest.CertificateExtensions.Add(names.Build());
certificateRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
X509Certificate2 tlsCertificate;
using (var ephemeral = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
    tlsCertificate = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx), null);
var pemPath = Path.Combine(AppContext.BaseDirectory, "stand-in-tls.pem");
File.WriteAllText(pemPath, tlsCertificate.ExportCertificatePem() + "\n");

var tlsListener = new TcpListener(IPAddress.Loopback, tlsPort);
tlsListener.Start();
_ = Task.Run(async () =>
{
    while (true)
        _ = ServeTlsAsync(await tlsListener.AcceptTcpClientAsync());
});

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in update server: http://127.0.0.1:{port}/updates/manifest.json offers {version} ({fileName}); Ctrl+C stops it.");
Console.WriteLine($"The manifest's download address: {downloadUrl}");
Console.WriteLine($"HTTPS on 127.0.0.1:{tlsPort}, certificate to trust: {pemPath}");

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

// One HTTPS request per connection: GET of the file gives it, anything else 404; then it closes.
async Task ServeTlsAsync(TcpClient client)
{
    using var _ = client;
    try
    {
        await using var tls = new SslStream(client.GetStream());
        await tls.AuthenticateAsServerAsync(tlsCertificate);
        using var reader = new StreamReader(tls, Encoding.ASCII, false, 1024, leaveOpen: true);
        var requestLine = await reader.ReadLineAsync() ?? "";
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
        Console.WriteLine($"https {requestLine}");
        var parts = requestLine.Split(' ');
        var found = parts.Length > 1 && parts[0] == "GET" && Uri.UnescapeDataString(parts[1]) == "/updates/" + fileName;
        await using var file = found ? File.OpenRead(filePath) : null;
        var head = found
            ? $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {file!.Length}\r\nConnection: close\r\n\r\n"
            : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        await tls.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (file is not null)
            await file.CopyToAsync(tls);
    }
    catch (Exception ex) when (ex is IOException or AuthenticationException)
    {
        Console.WriteLine($"  https client went away: {ex.Message}");
    }
}
