/*
 * Renders Text inside a kbd element with the key-hint class, and emits no markup at all when Text
 * is null, empty or only whitespace.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace AlsaNor.Ui.Components;

/// <summary>Small keyboard accelerator chip.</summary>
public class KeyHint : ComponentBase
{
    [Parameter] public string? Text { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (string.IsNullOrWhiteSpace(Text))
        {
            return;
        }

        builder.OpenElement(0, "kbd");
        builder.AddAttribute(1, "class", "key-hint");
        builder.AddContent(2, Text);
        builder.CloseElement();
    }
}
