namespace AlsaNor.Desktop.Theme;

/// <summary>The two skins the live shell can wear, and how the operator's choice is stored.</summary>
/// <remarks>
/// The stored setting is <c>Light</c> or <c>Dark</c>; an unrecognised stored value falls back to <c>Light</c>.
/// </remarks>
public static class CareThemeSetting
{
    /// <summary>The value a fresh install — and any unrecognised stored value — resolves to.</summary>
    public const string DefaultSettingValue = "Light";

    /// <summary>Reads the stored setting back to the mode it names; anything other than an explicit "Dark" is Light.</summary>
    public static CareThemeMode Parse(string? settingValue)
    {
        // Surrounding whitespace is dropped before the match, so " dark " still reads as Dark;
        // null stays null and falls through to Light.
        var token = settingValue?.Trim();
        // The match ignores case, yet ToSettingValue only ever writes "Dark" or "Light", so a
        // stored value survives a round trip unchanged.
        return string.Equals(token, "Dark", StringComparison.OrdinalIgnoreCase)
            ? CareThemeMode.Dark
            : CareThemeMode.Light;
    }

    /// <summary>The exact token <see cref="Parse"/> reads back to the same mode — the one thing written to the settings store.</summary>
    public static string ToSettingValue(CareThemeMode mode) =>
        mode == CareThemeMode.Dark ? "Dark" : DefaultSettingValue;
}
