using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Web.Components;

/// <summary>
/// Root component for a browser circuit, as <c>DesktopRoot</c> is for the native window: builds its
/// own <see cref="CareSession"/> from the circuit's service scope and hands it to the shell.
/// </summary>
public class WebRoot : ComponentBase
{
    /// <summary>Assigned in OnInitialized, before the first BuildRenderTree.</summary>
    private CareSession _session = null!;

    [Inject] private IServiceProvider Services { get; set; } = null!;

    protected override void OnInitialized() => _session = new CareSession(Services);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AlsaNor.Ui.Shell.CareApp>(0);
        builder.AddComponentParameter(1, "Session", _session);
        builder.CloseComponent();
    }
}
