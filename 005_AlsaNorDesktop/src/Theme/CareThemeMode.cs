namespace AlsaNor.Desktop.Theme;

/// <summary>
/// The Light and Dark themes.
/// </summary>
public enum CareThemeMode { Light, Dark }
