/*
 * Hosts the shift screen under a two-tab strip. The strip reports the chosen tab key back into
 * _tab, and that key picks either the open-shifts list or the shift screen for the Model
 * parameter. With a null Model the shift tab shows only the strip.
 */
using Microsoft.AspNetCore.Components.Rendering;
using AlsaNor.Ui.Components;

namespace AlsaNor.Ui.Screens;

public partial class ShiftHostView
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "shift-host");
        __builder.OpenComponent<TabStrip>(2);
        __builder.AddComponentParameter(3, "Tabs", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<global::System.ValueTuple<System.String, System.String>>>((Tabs)));
        __builder.AddComponentParameter(4, "Active", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>((_tab)));
        // EventCallback created with this as receiver re-renders the host after _tab changes,
        // which swaps the content below.
        __builder.AddComponentParameter(5, "ActiveChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>((Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, (t) => { _tab = t; }))));
        __builder.CloseComponent();

if (_tab == OpenShiftsTab)
{
        __builder.OpenComponent<OpenShiftsView>(6);
        __builder.CloseComponent();
}
else if (Model is not null)
{
        __builder.OpenComponent<ShiftView>(7);
        __builder.AddComponentParameter(8, "Model", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AlsaNor.Desktop.ViewModels.ShiftViewModel>((Model)));
        __builder.CloseComponent();
}

        __builder.CloseElement();
    }
}
