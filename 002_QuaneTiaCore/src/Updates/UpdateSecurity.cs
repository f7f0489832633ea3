namespace QuaneTia.Core.Updates;

/// <summary>
/// Yeniləmə təhlükəsizliyi parametrləri.
/// </summary>
public static class UpdateSecurity
{
    /// <summary>
    /// Yüklənmiş quraşdırıcı üçün Authenticode yoxlamasının tələb olunub-olunmadığı
    /// (<see cref="AuthenticodeVerifier"/>). Hazırda <c>false</c>.
    /// </summary>
    public static readonly bool RequireAuthenticode = false;

    /// <summary>Gözlənilən Authenticode naşiri (sertifikatın SimpleName-i).</summary>
    public static readonly string ExpectedPublisher = "Priravio Studio";
}
