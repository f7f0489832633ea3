namespace QuaneTia.Core.Licensing;

/// <summary>
/// The licence server's base address, a setting: the environment variable
/// <see cref="EnvironmentVariable"/> first, then the first line of
/// <c>%APPDATA%\QuaneTia\license-server.txt</c>, then the placeholder <see cref="Default"/>.
/// A value that is not an absolute http(s) address is ignored.
/// </summary>
internal static class LicenseServerAddress
{
    public const string EnvironmentVariable = "QUANETIA_LICENSE_SERVER";

    /// <summary>A placeholder on the product's own placeholder domain; no real server is named.</summary>
    public const string Default = "https://account.example/";

    public static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "QuaneTia", "license-server.txt");

    public static Uri Resolve()
        => Parse(Environment.GetEnvironmentVariable(EnvironmentVariable))
           ?? Parse(ReadSettingsFile())
           ?? new Uri(Default);

    private static string? ReadSettingsFile()
    {
        try
        {
            return File.Exists(SettingsFile) ? File.ReadLines(SettingsFile).FirstOrDefault() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable settings file counts as no setting.
            return null;
        }
    }

    private static Uri? Parse(string? value)
    {
        value = value?.Trim();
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
