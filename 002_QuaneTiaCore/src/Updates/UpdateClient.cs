namespace QuaneTia.Core.Updates;

/// <summary>
/// Asks the update server whether a newer signed version exists. The signed manifest is fetched
/// with an HTTP GET and checked by <see cref="SignedManifestVerifier"/> against the built-in key
/// (<see cref="UpdateSigningPublicKey"/>), so the transport itself (plain HTTP) is not trusted.
///
/// The manifest's address is a setting, read when the client is created:
/// the environment variable <c>QUANETIA_UPDATE_MANIFEST_URL</c> first, then the first non-empty
/// line of <c>%APPDATA%\QuaneTia\update-manifest-url.txt</c>, else <see cref="DefaultManifestAddress"/>.
/// </summary>
public sealed class UpdateClient
{
    /// <summary>The placeholder address used when no setting names another one.</summary>
    internal const string DefaultManifestAddress = "http://audio-tool.example/updates/manifest.json";

    /// <summary>The environment variable that names the manifest's address.</summary>
    internal const string AddressVariable = "QUANETIA_UPDATE_MANIFEST_URL";

    /// <summary>The settings file (under %APPDATA%\QuaneTia) that names the manifest's address.</summary>
    internal const string AddressFileName = "update-manifest-url.txt";

    /// <summary>
    /// One shared client for every check; the timeout keeps a silent server from holding the
    /// check (and the disabled button) for the default 100 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _manifestAddress;

    public UpdateClient()
    {
        _manifestAddress = AppSetting.Read(AddressVariable, AddressFileName) ?? DefaultManifestAddress;
    }

    /// <summary>
    /// Fetches and verifies the manifest. Accepted gives UpdateAvailable with the manifest,
    /// NotNewer gives UpToDate; any other verdict, a bad address, an HTTP error status or a network
    /// failure gives Error with a Detail. It never throws: the callers have no catch.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(Version current)
    {
        try
        {
            if (!Uri.TryCreate(_manifestAddress, UriKind.Absolute, out var address)
                || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
            {
                return new(UpdateCheckStatus.Error, Detail: $"Invalid update manifest address: '{_manifestAddress}'.");
            }

            using var response = await Http.GetAsync(address).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new(UpdateCheckStatus.Error,
                    Detail: $"The update server answered {(int)response.StatusCode} {response.ReasonPhrase} for {address}.");
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var verification = SignedManifestVerifier.Verify(json, current);
            return verification.Result switch
            {
                ManifestCheck.Accepted => new(UpdateCheckStatus.UpdateAvailable, verification.Manifest),
                ManifestCheck.NotNewer => new(UpdateCheckStatus.UpToDate),
                var refused => new(UpdateCheckStatus.Error, Detail: $"The update manifest was refused ({refused})."),
            };
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and anything unexpected all end as Error with the reason.
            return new(UpdateCheckStatus.Error, Detail: ex.Message);
        }
    }
}
