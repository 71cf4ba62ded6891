/*
 * Renders a status panel: nothing when Visible is false, otherwise a div holding a spinner for
 * Loading or an icon for other kinds, then title, detail and action button, each only when its
 * text is non-blank.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.Controls;

namespace AlsaNor.Ui.Components;

/// <summary>Empty, loading or error state block.</summary>
public class CareStateBlock : ComponentBase
{
    [Parameter] public StateKind Kind { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Detail { get; set; }
    [Parameter] public string? ActionText { get; set; }
    [Parameter] public System.Windows.Input.ICommand? ActionCommand { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public bool Visible { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible)
        {
            return;
        }

        // Sequence numbers are fixed literals per source position, so render diffing can match the
        // conditional pieces across renders even when some are skipped.
        builder.OpenElement(0, "div");
        // The lowercased enum name becomes the modifier, e.g. Loading gives "care-state
        // kind-loading " followed by Class; a null Class leaves a trailing space.
        builder.AddAttribute(1, "class", "care-state kind-" + Kind.ToString().ToLowerInvariant() + " " + Class);

        if (Kind == StateKind.Loading)
        {
            builder.AddMarkupContent(2, "<div class=\"care-spinner\" aria-hidden=\"true\"></div>");
        }
        else
        {
            builder.OpenComponent<Icon>(3);
            // Error gets the Warning icon; every other non-loading kind falls back to Search.
            builder.AddComponentParameter(4, "Name", Kind == StateKind.Error ? "Warning" : "Search");
            builder.AddComponentParameter(5, "Size", 28);
            builder.CloseComponent();
        }

        if (!string.IsNullOrWhiteSpace(Title))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "care-state-title");
            builder.AddContent(8, Title);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Detail))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "care-state-detail");
            builder.AddContent(11, Detail);
            builder.CloseElement();
        }

        // Only ActionText decides whether the button appears; ActionCommand is passed even when
        // null.
        if (!string.IsNullOrWhiteSpace(ActionText))
        {
            builder.OpenComponent<Btn>(12);
            builder.AddComponentParameter(13, "Command", ActionCommand);
            builder.AddComponentParameter(14, "Text", ActionText);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
