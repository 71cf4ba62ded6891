using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>الرئيسة — تاريخ اليوم، أرقامه، والحرِج قبل انتهائه.</summary>
public partial class DashboardView : VmView<DashboardViewModel>
{
}
