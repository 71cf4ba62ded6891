using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

public partial class InsuranceRegisterView : VmView<InsuranceRegisterViewModel>
{
    /// <summary>
    /// حقلٌ عاديٌّ يحفظ المكتوب في حالة النموذج — لا ازدواجيّةَ ولا تنسيقَ.
    /// </summary>
    /// <param name="e">الحدثُ.</param>
    /// <returns>النصُّ المكتوب.</returns>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// The load runs once, after the first render, so the empty table and form appear first and the
    /// list fills in when the command completes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Run(Vm.LoadCommand);
        }
    }
}
