namespace AlsaNor.Ui.Screens.Stock;

/// <summary>
/// What the inventory screen's tabs have already done once while it stays open: a tab loads its
/// data the first time it shows, not again each time the user comes back to it. Handed down to the
/// tabs as a cascading value.
/// </summary>
public sealed class InventoryTabMemory
{
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    /// <summary>True the first time a key is asked about, false after.</summary>
    public bool FirstTime(string key) => _seen.Add(key);
}
