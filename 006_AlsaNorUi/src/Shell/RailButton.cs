/*
 * Renders one navigation-rail button showing an icon and the Arabic label of a ShellDestination. A
 * click reports that destination to the parent through OnPick. The parent supplies Active, and
 * Destination.Available controls whether the button is enabled. IconFor turns a destination key
 * into an icon name.
 */
using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.Composition;
using AlsaNor.Ui.Components;

namespace AlsaNor.Ui.Shell;

/// <summary>
/// One vertical navigation-rail button (the shell's slim icon bar). The
/// caller owns the active highlight + the screen state change.
/// </summary>
public class RailButton : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        // When Active is false, concatenating null leaves the class string as "btn btn-rail " with
        // a trailing space.
        __builder.AddAttribute(2, "class", "btn btn-rail " + (Active ? "active" : null));
        // Blazor omits a boolean attribute whose value is false, so an available destination
        // renders without disabled.
        __builder.AddAttribute(3, "disabled", !Destination.Available);
        // The mouse event arguments are ignored. The handler always passes this button's own
        // Destination to OnPick.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(4, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnPick.InvokeAsync(Destination)));
        __builder.OpenComponent<Icon>(5);
        __builder.AddComponentParameter(6, "Name", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(IconFor(Destination.Key)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\n    ");
        __builder.OpenElement(8, "span");
        __builder.AddContent(9, Destination.LabelAr);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    [Parameter, EditorRequired] public ShellDestination Destination { get; set; } = default!;
    [Parameter] public bool Active { get; set; }
    [Parameter] public EventCallback<ShellDestination> OnPick { get; set; }

    /// <summary>
    /// Matching is exact and case-sensitive. For example, "Sale" gives "Sell", and any key not
    /// listed, such as "Login", gives "More".
    /// </summary>
    public static string IconFor(string key) => key switch
    {
        "Dashboard" => "Dashboard",
        "Sale" => "Sell",
        "Inventory" => "Stock",
        "Debts" => "Debt",
        "Cashbox" => "Cash",
        "Shift" => "Shift",
        "Attendance" => "Attendance",
        "Staff" => "Staff",
        "Prescriptions" => "Prescription",
        "Import" => "Import",
        "Branches" => "Branch",
        "Reports" => "Report",
        "Sync" => "Sync",
        "Support" => "Support",
        "Backup" => "Backup",
        "Alerts" => "Alerts",
        "Users" => "Users",
        "Settings" => "Settings",
        _ => "More",
    };
}
