using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.Composition;

namespace AlsaNor.Ui.Shell;

/// <summary>
/// Resolves a composition <see cref="ShellScreen.Key"/> to its Razor view and
/// renders it: the view model travels with the screen descriptor; this host
/// hands it to the matching Razor component by type (its <c>Model</c>
/// parameter), so each screen keeps its state intact across navigation.
/// </summary>
public class ScreenHost : ComponentBase
{
    /// <summary>The desktop screen key → the Razor component name.</summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["Login"] = "LoginView",
        ["Welcome"] = "WelcomeView",
        ["Dashboard"] = "DashboardView",
        ["Sale"] = "PosSaleView",
        ["Inventory"] = "InventoryView",
        ["Debts"] = "DebtsHostView",
        ["Cashbox"] = "CashboxView",
        ["Shift"] = "ShiftHostView",
        ["Staff"] = "StaffView",
        ["Prescriptions"] = "PrescriptionsHostView",
        ["Import"] = "PriceImportView",
        ["Branches"] = "BranchesView",
        ["Reports"] = "ReportsView",
        ["Sync"] = "SyncReviewView",
        ["Enrolment"] = "EnrolmentView",
        ["Support"] = "SupportView",
        ["Backup"] = "BackupRestoreView",
        ["Alerts"] = "AlertsCenterView",
        ["Users"] = "UsersView",
        ["Settings"] = "SettingsView",
    };

    /// <summary>
    /// Null renders an empty div rather than a view.
    /// </summary>
    [Parameter] public ShellScreen? Screen { get; set; }

    /// <summary>The Razor view component type for a screen key, or <c>null</c>
    /// while that screen has not been ported yet.</summary>
    public static Type? ComponentFor(string key) =>
        Names.TryGetValue(key, out var name)
            ? typeof(ScreenHost).Assembly.GetType("AlsaNor.Ui.Screens." + name)
            : null;

    /// <summary>
    /// Passes the screen's own view model as the component's Model parameter only when the view
    /// declares a Model property whose type accepts that instance. A view with no Model, or a
    /// mismatched type, gets an empty dictionary, so DynamicComponent never receives a parameter it
    /// would reject.
    /// </summary>
    private static Dictionary<string, object?> ParametersFor(Type type, ShellScreen screen)
    {
        var parameters = new Dictionary<string, object?>();
        if (screen.ViewModel is not null)
        {
            var property = type.GetProperty("Model");
            if (property is not null && property.PropertyType.IsInstanceOfType(screen.ViewModel))
                parameters["Model"] = screen.ViewModel;
        }
        return parameters;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Screen is null)
        {
            __builder.AddMarkupContent(0, "<div></div>");
            return;
        }
        // A key missing from Names, or mapped to a type not found in this assembly under
        // AlsaNor.Ui.Screens, yields null and falls through to the not-ported notice.
        var type = ComponentFor(Screen.Key);
        if (type is not null)
        {
            __builder.OpenComponent<DynamicComponent>(1);
            __builder.AddComponentParameter(2, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(type));
            __builder.AddComponentParameter(3, "Parameters", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IDictionary<string, object>>(ParametersFor(type, Screen)));
            // Keying on the screen descriptor makes a different descriptor tear down and rebuild
            // the view, even when the key maps to the same component type, so one screen's state
            // never carries into another's instance.
            __builder.SetKey(Screen);
            __builder.CloseComponent();
            return;
        }
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "not-built");
        // Shows the raw screen key after the notice so the missing mapping can be identified.
        __builder.AddMarkupContent(6, "هذه الشاشة لم تُنقل بعد إلى الواجهة الجديدة: ");
        __builder.AddContent(7, Screen.Key);
        __builder.CloseElement();
    }
}
