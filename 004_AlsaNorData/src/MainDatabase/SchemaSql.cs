using System.Reflection;

namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// The SQL scripts embedded in this assembly: the numbered migrations (<c>001-identity.sql</c> …) and the
/// seeds (<c>seed-once.sql</c>, <c>seed-settings.sql</c>), looked up by file name.
/// </summary>
public static class SchemaSql
{
    private static readonly Assembly Assembly = typeof(SchemaSql).Assembly;

    /// <summary>The text of the embedded script named <paramref name="name"/>.</summary>
    /// <exception cref="InvalidOperationException">No embedded script, or more than one, has that name.</exception>
    public static string Read(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        string[] matches = Assembly.GetManifestResourceNames()
            .Where(resource => resource.Equals(name, StringComparison.Ordinal)
                || resource.EndsWith("." + name, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException(
                $"The schema script '{name}' is embedded {matches.Length} times in {Assembly.GetName().Name}; exactly one is expected.");
        }

        using Stream stream = Assembly.GetManifestResourceStream(matches[0])!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
