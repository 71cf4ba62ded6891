using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// Paints every open dialog, bottom to top, each standing on its own veil.
///
/// The veil is what makes stacking read as stacking: a dialog opened over
/// another is visibly in front of it.
/// </summary>
public class DialogLayer : ComponentBase, IDisposable
{
    private DialogService _dialogs = null!;

    [CascadingParameter] private CareSession Session { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Later dialogs render after earlier ones, so each newer veil and dialog paint over the
        // ones below it.
        foreach (var dialog in _dialogs.Open)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dialog-veil");
            // Keyed by the dialog record, so closing a lower dialog does not re-create the
            // components of those above it and their state is kept.
            builder.SetKey(dialog);
            builder.OpenComponent<DynamicComponent>(2);
            builder.AddComponentParameter(3, nameof(DynamicComponent.Type), dialog.Component);
            builder.AddComponentParameter(4, nameof(DynamicComponent.Parameters), dialog.Parameters);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        _dialogs = Session.Get<DialogService>();
        _dialogs.Changed += OnChanged;
    }

    /// <summary>
    /// Changed may be raised off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    public void Dispose() => _dialogs.Changed -= OnChanged;
}
