namespace AlsaNor.App;

/// <summary>Strongly typed environment options for the desktop host.</summary>
public sealed class AlsaNorAppOptions
{
    /// <summary>
    /// Defaults to empty when configuration supplies no log directory.
    /// </summary>
    public string LogDirectory { get; init; } = string.Empty;
}
