/*
 * Renders a text badge as a span whose classes combine care-badge, a tone class built from the
 * lowercased BadgeTone name, and any extra Class. Null or blank Text renders nothing at all.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.Controls;

namespace AlsaNor.Ui.Components
{
    public class CareBadge : ComponentBase
    {
        [Parameter] public string? Text { get; set; }
        [Parameter] public BadgeTone Tone { get; set; }
        [Parameter] public string? Class { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                return;
            }

            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "care-badge tone-" + Tone.ToString().ToLowerInvariant() + " " + Class);
            builder.AddContent(2, Text);
            builder.CloseElement();
        }
    }
}
