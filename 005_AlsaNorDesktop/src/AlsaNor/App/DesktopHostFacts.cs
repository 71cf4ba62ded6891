namespace AlsaNor.App;

/// <summary>
/// The desktop window. The machine name says where it is.
/// </summary>
public sealed class DesktopHostFacts : IHostFacts
{
    /// <summary>
    /// The desktop host always reports itself as not web.
    /// </summary>
    public bool IsWeb => false;

    /// <summary>
    /// Read on each access, so it follows any rename of the machine.
    /// </summary>
    public string WhereAr => Environment.MachineName;
}
