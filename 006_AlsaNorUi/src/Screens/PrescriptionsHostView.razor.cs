using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// The prescriptions screen with a tab strip above it. Switching to `الاختصارات`
/// swaps the prescription board for the shorthand register, switching to
/// `الطبقة السريريّة` swaps it for the clinical layer, and switching to
/// `شركات التأمين` swaps it for the insurer register.
/// </summary>
public partial class PrescriptionsHostView : ComponentBase
{
    /// <summary>
    /// When null, the prescriptions tab shows nothing below the strip; the other tabs render
    /// regardless.
    /// </summary>
    [Parameter] public PrescriptionsViewModel? Model { get; set; }

    private const string PrescriptionsTab = "rx";
    private const string ShorthandTab = "shorthand";
    private const string ClinicalTab = "clinical";
    private const string InsuranceTab = "insurance";

    /// <summary>
    /// Any value other than the shorthand, clinical or insurance id falls through to the prescription board.
    /// </summary>
    private string _tab = PrescriptionsTab;

    private static readonly IReadOnlyList<(string Id, string Label)> Tabs =
    [
        (PrescriptionsTab, "الوصفات"),
        (ShorthandTab, "الاختصارات"),
        (ClinicalTab, "الطبقة السريريّة"),
        (InsuranceTab, "شركات التأمين"),
    ];
}
