/*
 * Parses each selection value as a Guid and sets the matching item or batch from the view model's
 * current lists.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Data.Inventory;
using AlsaNor.Ui.Components;

namespace AlsaNor.Ui.Screens;

public partial class BranchesView : AlsaNor.Ui.Infrastructure.VmView<AlsaNor.Desktop.ViewModels.BranchesViewModel>
{
    /// <summary>
    /// A null value becomes an empty string, which fails Guid parsing and clears the selection.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Sets the selection to null when the value isn't a Guid or no match has that id.
    /// </summary>
    private void OnItemChanged(ChangeEventArgs e) =>
        Vm.SelectedItem = Guid.TryParse(Text(e), out var id)
            ? Vm.ItemMatches.FirstOrDefault(i => i.ItemId == id) : null;

    private void OnBatchChanged(ChangeEventArgs e) =>
        Vm.SelectedBatch = Guid.TryParse(Text(e), out var id)
            ? Vm.Batches.FirstOrDefault(b => b.ItemBatchId == id) : null;
}
