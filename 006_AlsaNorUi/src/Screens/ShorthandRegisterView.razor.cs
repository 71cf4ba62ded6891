/*
 * Binds the view to its view model and, after the first render only, passes the model's load
 * command to Run.
 */
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public partial class ShorthandRegisterView : VmView<ShorthandRegisterViewModel>
{
    /// <summary>
    /// A change event whose value is null yields an empty string rather than null.
    /// </summary>
    private static string Text(Microsoft.AspNetCore.Components.ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Run(Vm.LoadCommand);
        }
    }
}
