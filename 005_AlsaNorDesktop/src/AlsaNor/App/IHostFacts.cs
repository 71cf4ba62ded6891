namespace AlsaNor.App;

/// <summary>
/// What is true of the host rather than of the person at it.
/// </summary>
public interface IHostFacts
{
    /// <summary>Whether this is the browser and not the desktop window.</summary>
    bool IsWeb { get; }

    /// <summary>
    /// Where this installation is, in words - the machine name on the desktop, the
    /// web in a browser.
    /// </summary>
    string WhereAr { get; }
}
