/*
 * Code-behind that loads the section register once and maps the kind select's value onto the view
 * model.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// الأقسام المرقّمة.
///
/// يُحمَّل السجلّ مع أوّل رسمٍ لا مع البناء.
/// </summary>
public partial class SectionRegisterView : VmView<SectionRegisterViewModel>
{
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // firstRender is true only once per component instance, so re-renders do not reload.
        if (firstRender) await Run(Vm.LoadCommand);
    }

    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    private void OnKindChosen(ChangeEventArgs e)
    {
        // Unmatched values leave SelectedKind unchanged.
        if (Vm.Kinds.FirstOrDefault(k => k.Value == Text(e)) is { } kind) Vm.SelectedKind = kind;
    }
}
