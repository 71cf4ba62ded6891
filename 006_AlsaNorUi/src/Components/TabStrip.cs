/*
 * Renders one button per Key/Label pair and reports clicks through ActiveChanged. The strip never
 * assigns Active itself, so the highlight only moves when the parent passes the new key back in,
 * as @bind-Active does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AlsaNor.Ui.Components;

/// <summary>Two- or three-item content tabs.</summary>
public class TabStrip : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<(string Key, string Label)> Tabs { get; set; } =
        Array.Empty<(string, string)>();
    [Parameter] public string? Active { get; set; }
    [Parameter] public EventCallback<string> ActiveChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tabs");
        builder.AddAttribute(2, "role", "tablist");

        foreach (var (key, label) in Tabs)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "role", "tab");
            // Ordinal string equality; a null Active leaves every tab unselected.
            builder.AddAttribute(6, "aria-selected", key == Active);
            builder.AddAttribute(7, "class", "tab " + (key == Active ? "active" : null));
            // The lambda captures this iteration's key, so each button reports its own Key.
            builder.AddAttribute(8, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ActiveChanged.InvokeAsync(key)));
            builder.AddContent(9, label);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
