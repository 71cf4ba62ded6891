using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// The Shift tab: the shift screen for the given ShiftViewModel, plus a
/// second tab listing the open shifts.
/// </summary>
public partial class ShiftHostView : ComponentBase
{
    /// <summary>
    /// These strings are what TabStrip reports back through ActiveChanged. Renaming one changes
    /// which branch of the render matches.
    /// </summary>
    private const string ShiftTab = "shift";
    private const string OpenShiftsTab = "open";

    private static readonly IReadOnlyList<(string Tab, string Label)> Tabs =
    [
        (ShiftTab, "الورديّة"),
        (OpenShiftsTab, "الورديّات المفتوحة"),
    ];

    [Parameter]
    public ShiftViewModel? Model { get; set; }

    /// <summary>
    /// The host opens on the shift tab.
    /// </summary>
    private string _tab = ShiftTab;
}
