using System.Reflection;

namespace AlsaNor.Desktop;

/// <summary>
/// What the running build says it is, read once.
///
/// The package version (`2.0.1`) is bare. The short commit is what tells
/// two builds of the same `2.0.1` apart, and it is what turns a file name
/// into a fact instead of a hope.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Prefers the entry assembly so the version is the app's own. Falls back to this assembly when
    /// there is no entry assembly, as can happen under some test hosts.
    /// </summary>
    private static string Read()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;

        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(info))
        {
            // .NET appends the source revision after a `+`. Keep the part a
            // person can say out loud.
            var plus = info.IndexOf('+');

            // For example, `2.0.1-5-g626df23e+abc` becomes `2.0.1-5-g626df23e`. A value with no
            // `+` is returned whole.
            return plus < 0 ? info : info[..plus];
        }

        // This is the fallback when there is no informational version. It gives three parts, and
        // "0.0.0" if the assembly carries no version at all.
        var version = asm.GetName().Version;

        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>e.g. `2.0.1` or `2.0.1-5-g626df23e`</summary>
    public static string Display { get; } = Read();
}
