using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// الرفوف والمواقع: the shelves with their batches, shelf-label printing and
/// moving a batch to a corrected shelf.
/// </summary>
public partial class ShelfRegisterView : VmView<ShelfRegisterViewModel>
{
}
