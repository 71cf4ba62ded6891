using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Desktop.Blazor;

/// <summary>
/// Root component for the customer-facing window, following the same pattern as
/// <see cref="DesktopRoot"/>: constructs its own <see cref="CareSession"/> in
/// OnInitialized using the injected service provider and renders a cascading value
/// wrapping the screen content.
/// </summary>
public class SecondScreenRoot : ComponentBase
{
    private CareSession _session = null!;

    /// <summary>
    /// The screen component type to render inside the layout.
    /// </summary>
    [Parameter]
    public Type? ScreenType { get; set; }

    /// <summary>
    /// Optional view model instance to pass to the screen via the Model parameter.
    /// If null, the screen is rendered without a Model parameter.
    /// </summary>
    [Parameter]
    public object? Model { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // IsFixed is true, so descendants read the session once and never re-render when it is
        // reassigned; it is set once in OnInitialized.
        builder.OpenComponent<CascadingValue<CareSession>>(0);
        builder.AddComponentParameter(1, "Value", _session);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => {
            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "care-app");
            content.AddAttribute(6, "dir", "rtl");
            content.AddAttribute(7, "lang", "ar");
            content.OpenElement(8, "main");
            content.AddAttribute(9, "class", "screen-host");
            // With no ScreenType the layout still renders, with an empty screen host plus the
            // dialog layer and key bridge.
            if (ScreenType is not null)
            {
                content.OpenComponent<DynamicComponent>(10);
                content.AddComponentParameter(11, "Type", ScreenType);
                // The same dictionary instance is passed on every render; Model is added only
                // once, during initialization, so a later change to the Model parameter does not
                // reach the screen.
                content.AddComponentParameter(12, "Parameters", _parameters);
                content.CloseComponent();
            }
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(13, "\n    ");
            content.OpenComponent<AlsaNor.Ui.Dialogs.DialogLayer>(14);
            content.CloseComponent();
            content.AddMarkupContent(15, "\n    ");
            content.OpenComponent<AlsaNor.Ui.Shell.KeyBridge>(16);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _session = new CareSession(Services);

        // A null Model is left out of the dictionary entirely, so screens without a Model
        // parameter do not fail on an unknown parameter.
        if (Model is not null)
        {
            _parameters["Model"] = Model;
        }
    }

    [Inject] private IServiceProvider Services { get; set; } = null!;

    private Dictionary<string, object?> _parameters = new();
}
