using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// مضيفة الديون — تعرض شاشة الديون متى وُجد نموذجها.
/// </summary>
public partial class DebtsHostView : ComponentBase
{
    /// <summary>
    /// Null means the host renders nothing rather than an empty debts screen.
    /// </summary>
    [Parameter]
    public DebtCollectionViewModel? Model { get; set; }
}
