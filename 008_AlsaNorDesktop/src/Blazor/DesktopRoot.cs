using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Desktop.Blazor;

/// <summary>
/// Root component for the main window: constructs its own <see cref="CareSession"/>
/// in OnInitialized using the injected service provider and hands it to the shell.
/// </summary>
public class DesktopRoot : ComponentBase
{
    /// <summary>
    /// Assigned in OnInitialized, which Blazor runs before the first BuildRenderTree, so the shell
    /// never receives a null session.
    /// </summary>
    private CareSession _session = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AlsaNor.Ui.Shell.CareApp>(0);
        builder.AddComponentParameter(1, "Session", _session);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Each root builds its own session from the injected provider, so the main window and the
        // customer window hold separate sessions.
        _session = new CareSession(Services);
    }

    [Inject] private IServiceProvider Services { get; set; } = null!;
}
