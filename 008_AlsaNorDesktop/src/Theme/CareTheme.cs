using System.Windows;
using System.Windows.Media;

namespace AlsaNor.Desktop.Theme;

/// <summary>
/// Resolves the saved theme setting string into <see cref="CareThemeMode"/> and swaps which
/// <c>Tokens.*.xaml</c> is merged. Mode-agnostic files (<c>Metrics.xaml</c>, <c>Icons.xaml</c>, <c>Brand.xaml</c>,
/// <c>Controls.xaml</c>) are merged once and never merged again on a toggle - only the single Tokens.* dictionary
/// is removed and re-added so a switch can't leave two token dictionaries merged at once.
/// </summary>
public static class CareTheme
{
    /// <summary>
    /// IndexOf matches merged dictionaries by this exact absolute URI, so a file merged under any
    /// other URI form is not recognised as already present.
    /// </summary>
    private const string Pack = "pack://application:,,,/AlsaNor.Desktop;component/Theme/";

    /// <summary>The resource key under which the application's UI font is published.</summary>
    public const string UiFontResourceKey = "Care.Font.Ui";

    /// <summary>
    /// The UI font resource currently in effect, falling back to a fixed Segoe UI / Tahoma / Arial family when
    /// the resource is missing or there is no running application.
    /// </summary>
    public static FontFamily UiFont =>
        Application.Current?.TryFindResource(UiFontResourceKey) as FontFamily ?? new FontFamily("Segoe UI, Tahoma, Arial");

    /// <summary>
    /// Anything this app has never heard of falls back to Light rather than throwing.
    /// </summary>
    public static CareThemeMode Parse(string? settingValue) =>
        string.Equals(settingValue?.Trim(), nameof(CareThemeMode.Dark), StringComparison.OrdinalIgnoreCase)
            ? CareThemeMode.Dark
            : CareThemeMode.Light;

    /// <summary>
    /// The round-trip holds: Parse(ToSettingValue(m)) == m for both modes.
    /// </summary>
    public static string ToSettingValue(CareThemeMode mode) =>
        mode is CareThemeMode.Dark ? nameof(CareThemeMode.Dark) : DefaultSettingValue;

    /// <remarks>
    /// The setting value for the default (Light) theme. <see cref="Parse"/> treats an absent, blank, or unknown
    /// saved value the same way.
    /// </remarks>
    public const string DefaultSettingValue = "Light";

    /// <summary>
    /// Merge order matters: later wins for any key defined in more than one file.
    /// </summary>
    public static void Apply(ResourceDictionary resources, CareThemeMode mode)
    {
        ArgumentNullException.ThrowIfNull(resources);

        Merge(resources, "Metrics.xaml");
        // The opposite Tokens file is removed before merging, so both token sets are never merged
        // together. On a switch, the new Tokens file is appended after the files already merged,
        // so it then outranks them for shared keys.
        Remove(resources, mode is CareThemeMode.Light ? "Tokens.Dark.xaml" : "Tokens.Light.xaml");
        Merge(resources, mode is CareThemeMode.Light ? "Tokens.Light.xaml" : "Tokens.Dark.xaml");
        Merge(resources, "Icons.xaml");
        Merge(resources, "Brand.xaml");
        Merge(resources, "Controls.xaml");

        // Runs on every Apply, so a changed Windows animation setting takes effect at the next
        // theme switch. Keys set directly on `resources` take precedence over the same keys in its
        // merged dictionaries.
        HonourTheSystemsMotionSetting(resources);
    }

    /// <summary>
    /// Follows the user's Windows-level animation preference: when animations are turned off, the motion
    /// durations are overridden with zero (rather than removed, so anything referencing the keys still resolves);
    /// when they are on, the overrides are removed so the merged dictionaries' durations apply.
    /// </summary>
    private static void HonourTheSystemsMotionSetting(ResourceDictionary resources)
    {
        if (SystemParameters.ClientAreaAnimation)
        {
            // Removing an absent key is a no-op, so this is safe when no override was ever set.
            resources.Remove("Care.Motion.Instant");
            resources.Remove("Care.Motion.Fast");
            return;
        }

        resources["Care.Motion.Instant"] = new Duration(TimeSpan.Zero);
        resources["Care.Motion.Fast"] = new Duration(TimeSpan.Zero);
    }

    private static void Merge(ResourceDictionary resources, string file)
    {
        var source = new Uri(Pack + file, UriKind.Absolute);

        // Re-checked on every call, not just at first Apply(): a later theme switch re-enters here for
        // the mode-agnostic files too (only Tokens.* is actually removed / swapped), and must not merge them twice.
        if (IndexOf(resources, source) >= 0)
            return;

        resources.MergedDictionaries.Add(new ResourceDictionary { Source = source });
    }

    private static void Remove(ResourceDictionary resources, string file)
    {
        int index = IndexOf(resources, new Uri(Pack + file, UriKind.Absolute));
        if (index >= 0)
            resources.MergedDictionaries.RemoveAt(index);
    }

    private static int IndexOf(ResourceDictionary resources, Uri source)
    {
        for (int i = 0; i < resources.MergedDictionaries.Count; i++)
        {
            if (resources.MergedDictionaries[i].Source == source)
                return i;
        }

        return -1;
    }
}
