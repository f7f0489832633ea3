namespace QuaneTia.UI.Localization;

/// <summary>
/// Interface languages. French is the default (value 0): the window treats any other value as
/// English.
/// </summary>
public enum AppLanguage
{
    French,
    English,
}
