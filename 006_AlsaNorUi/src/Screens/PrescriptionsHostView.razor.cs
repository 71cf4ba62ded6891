using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// The prescriptions screen with a tab strip above it. Switching to `الاختصارات`
/// swaps the prescription board for the shorthand register, and switching to
/// `الطبقة السريريّة` swaps it for the clinical layer.
/// </summary>
public partial class PrescriptionsHostView : ComponentBase
{
    /// <summary>
    /// When null, the prescriptions tab shows nothing below the strip; the other two tabs render
    /// regardless.
    /// </summary>
    [Parameter] public PrescriptionsViewModel? Model { get; set; }

    private const string PrescriptionsTab = "rx";
    private const string ShorthandTab = "shorthand";
    private const string ClinicalTab = "clinical";

    /// <summary>
    /// Any value other than the shorthand or clinical id falls through to the prescription board.
    /// </summary>
    private string _tab = PrescriptionsTab;

    private static readonly IReadOnlyList<(string Id, string Label)> Tabs =
    [
        (PrescriptionsTab, "الوصفات"),
        (ShorthandTab, "الاختصارات"),
        (ClinicalTab, "الطبقة السريريّة"),
    ];
}
