/*
 * Routes browser events to the view model: Enter in the query or new-term box runs search or add
 * via Run, and select changes set the chosen match or kind.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.Controls;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// مرادفات البحث: أسماءٌ ينادي بها الزبائن تُربط بصنفٍ فيجدها البحث. البحثُ والإضافةُ والسحبُ أوامرُ الـVM.
/// </summary>
public partial class SearchSynonymsView : VmView<SearchSynonymsViewModel>
{
    /// <summary>
    /// -1 when nothing is selected or the selection is absent from Matches.
    /// </summary>
    private int MatchIndex => Vm.SelectedItem is { } item ? Vm.Matches.IndexOf(item) : -1;

    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Case-sensitive; an unrecognised tone name yields the default BadgeTone.
    /// </summary>
    private static BadgeTone ToneOf(string tone) =>
        Enum.TryParse<BadgeTone>(tone, false, out var parsed) ? parsed : default;

    private async Task OnQueryKey(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or "NumpadEnter") await Run(Vm.SearchCommand);
    }

    private async Task OnNewTermKey(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or "NumpadEnter") await Run(Vm.AddCommand);
    }

    private void OnMatchChosen(ChangeEventArgs e)
    {
        // Non-numeric or out-of-range values leave the selection unchanged.
        if (int.TryParse(Text(e), out var index) && index >= 0 && index < Vm.Matches.Count)
            Vm.SelectedItem = Vm.Matches[index];
    }

    private void OnKindChosen(ChangeEventArgs e)
    {
        // If no Kinds entry has that Value, NewKind stays as it is.
        if (Vm.Kinds.FirstOrDefault(k => k.Value == Text(e)) is { } kind) Vm.NewKind = kind;
    }
}
