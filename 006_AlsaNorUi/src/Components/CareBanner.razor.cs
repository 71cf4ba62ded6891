/*
 * Renders a message banner: a tone-coloured container holding an icon and a text area with Text
 * and ChildContent separated by a space. Tone defaults to Error, which is the only tone that gets
 * the ARIA role alert; every other tone gets status. Only Success swaps the warning icon for a
 * check.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.Controls;

namespace AlsaNor.Ui.Components
{
    public class CareBanner : ComponentBase
    {
        [Parameter] public string? Text { get; set; }
        [Parameter] public BannerTone Tone { get; set; } = BannerTone.Error;
        [Parameter] public string? Class { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Either Text or ChildContent is enough to show the banner. When both are absent, no
            // markup is emitted.
            if (string.IsNullOrWhiteSpace(Text) && ChildContent is null)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "care-banner tone-" + Tone.ToString().ToLowerInvariant() + " " + Class);
            builder.AddAttribute(2, "role", Tone == BannerTone.Error ? "alert" : "status");

            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Name", Tone == BannerTone.Success ? "Check" : "Warning");
            builder.AddComponentParameter(5, "Size", 18);
            builder.CloseComponent();

            builder.AddMarkupContent(6, "\n");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "care-banner-text");
            builder.AddContent(9, Text);
            builder.AddContent(10, " ");
            builder.AddContent(11, ChildContent);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
