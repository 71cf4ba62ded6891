using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// The attendance records screen, by month and employee, in the browser. The records are loaded after
/// the first render.
/// </summary>
public partial class AttendanceRecordsView : VmView<AttendanceRecordsViewModel>
{
    /// <summary>
    /// The row selection exists only in this view; the view model is never told about it.
    /// </summary>
    private AttendanceRecordLine? _selected;

    private static BadgeTone ToneOf(string tone) =>
        Enum.TryParse<BadgeTone>(tone, ignoreCase: true, out var t) ? t : BadgeTone.Neutral;

    /// <summary>
    /// Loading waits until after the first render, so the screen appears before the records arrive.
    /// Later renders do not reload.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) await Run(Vm.LoadCommand);
    }
}
