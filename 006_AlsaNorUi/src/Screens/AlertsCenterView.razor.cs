using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>The alerts center: the recorded alerts, which can be dismissed, and those computed from the shelves.</summary>
public partial class AlertsCenterView : VmView<AlertsCenterViewModel>
{
    private const string TabRecorded = "recorded";
    private const string TabComputed = "computed";
    /// <summary>
    /// The recorded tab is the one shown when the screen opens.
    /// </summary>
    private string _tab = TabRecorded;

    /// <summary>
    /// Any tone string that matches no BadgeTone, ignoring case, shows as Neutral instead of
    /// throwing.
    /// </summary>
    private static BadgeTone ToneOf(string tone) =>
        Enum.TryParse<BadgeTone>(tone, ignoreCase: true, out var t) ? t : BadgeTone.Neutral;
}
