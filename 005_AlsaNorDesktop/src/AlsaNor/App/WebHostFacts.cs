namespace AlsaNor.App;

/// <summary>
/// A browser cannot say where it is, so its location is given as the web.
/// </summary>
public sealed class WebHostFacts : IHostFacts
{
    /// <summary>
    /// The web host always reports itself as web.
    /// </summary>
    public bool IsWeb => true;

    /// <summary>
    /// A fixed Arabic label stands in for a location the browser cannot report.
    /// </summary>
    public string WhereAr => "الويب";
}
