using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>Drawer reconciliation: opening float, counted cash and closing the shift.</summary>
public partial class ShiftView : VmView<ShiftViewModel>
{
}
