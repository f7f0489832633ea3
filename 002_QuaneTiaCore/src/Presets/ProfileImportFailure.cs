namespace QuaneTia.Core.Presets;

/// <summary>Why an imported or pasted profile was refused; the window shows a text for each.</summary>
public enum ProfileImportFailure
{
    /// <summary>The file is over <see cref="ProfileExchange.MaxFileBytes"/>; it was not read.</summary>
    TooLarge,

    /// <summary>The text is not JSON at all.</summary>
    NotJson,

    /// <summary>The app's own format, written by a newer version than this one reads.</summary>
    UnsupportedVersion,

    /// <summary>Valid JSON, but neither the app's profile format nor a list of EQ values.</summary>
    NotAProfile,
}
