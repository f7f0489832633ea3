namespace QuaneTia.Core.Licensing;

/// <summary>
/// The licence server's base address, a setting: the environment variable
/// <see cref="EnvironmentVariable"/> first, then the first line of
/// <c>%APPDATA%\QuaneTia\license-server.txt</c> (<see cref="AppSetting"/>), else the placeholder
/// <see cref="Default"/>, which also replaces a value that is not an absolute http(s) address.
/// </summary>
internal static class LicenseServerAddress
{
    public const string EnvironmentVariable = "QUANETIA_LICENSE_SERVER";

    /// <summary>A placeholder on the product's own placeholder domain; no real server is named.</summary>
    public const string Default = "https://account.example/";

    public static Uri Resolve()
        => Parse(AppSetting.Read(EnvironmentVariable, "license-server.txt")) ?? new Uri(Default);

    private static Uri? Parse(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // The request paths are relative to the base, so it must end with a slash: without one,
        // "http://host/api" would resolve "license/activate" against "http://host/".
        if (!value.EndsWith('/'))
        {
            value += "/";
        }
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }
}
