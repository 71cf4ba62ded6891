namespace AlsaNor.Desktop.Composition;

/// <summary>One navigable Cashier surface and its document-free view model.</summary>
public sealed class ShellScreen
{
    /// <summary>
    /// Key must be non-blank and is also what ToString returns; the view model is stored without a
    /// null check.
    /// </summary>
    public ShellScreen(string key, object viewModel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        Key = key;
        ViewModel = viewModel;
    }

    public string Key { get; }
    public object ViewModel { get; }

    public override string ToString() => Key;
}
