namespace QuaneTia.Core.Presets;

/// <summary>
/// An imported profile. <paramref name="FromValueList"/> is true when the input was a bare list of
/// EQ values (a curve that already holds a headphone correction); <paramref name="HeadphoneModel"/>
/// is the known headphone model the profile was exported with, or null.
/// </summary>
public sealed record ProfileImportResult(AudioProfile Profile, bool FromValueList, string? HeadphoneModel);
