using Microsoft.JSInterop;

namespace AlsaNor.Ui.Web;

/// <summary>
/// Holds the JavaScript runtime for adapters that need browser interop.
/// <see cref="Runtime"/> is null while no runtime is attached.
/// </summary>
public sealed class JsBridge
{
    /// <summary>
    /// Set once the JavaScript runtime exists; adapters read it on each call instead of caching it.
    /// </summary>
    public IJSRuntime? Runtime { get; set; }
}
