/*
 * Renders a statistic card with a caption, a figure with an optional unit, optional prose and then
 * any child content. These sit inside a container whose tone class comes from the lowercased
 * BadgeTone name plus any extra Class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Desktop.Controls;

namespace AlsaNor.Ui.Components
{
    public class CareStatCard : ComponentBase
    {
        [Parameter] public string? Caption { get; set; }
        [Parameter] public string? Figure { get; set; }
        [Parameter] public string? Unit { get; set; }
        [Parameter] public string? Prose { get; set; }
        [Parameter] public BadgeTone Tone { get; set; }
        [Parameter] public string? Class { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Unlike the badge and banner, the card always renders, even when every text is null,
            // leaving empty caption and figure elements.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "care-stat tone-" + Tone.ToString().ToLowerInvariant() + " " + Class);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "care-stat-caption");
            builder.AddContent(4, Caption);
            builder.CloseElement();

            builder.AddMarkupContent(5, "\n");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "care-stat-figure");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "num");
            builder.AddContent(10, Figure);
            builder.CloseElement();
            // The unit span is emitted only for a non-blank Unit. A Figure of "42" with Unit "kg"
            // renders two spans inside the figure div, while a blank unit leaves only the number
            // span.
            if (!string.IsNullOrWhiteSpace(Unit))
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "care-stat-unit");
                builder.AddContent(13, Unit);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Prose gets its own block only when it is non-blank, and child content follows it
            // inside the same container.
            if (!string.IsNullOrWhiteSpace(Prose))
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "care-stat-prose");
                builder.AddContent(16, Prose);
                builder.CloseElement();
            }

            builder.AddContent(17, ChildContent);
            builder.CloseElement();
        }
    }
}
