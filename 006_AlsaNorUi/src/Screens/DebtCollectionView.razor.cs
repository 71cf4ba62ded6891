using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>الديون — يميّن قائمة المدينين، ويسار كشف الحساب وتحصيل الدفعة (WPF قالب 2+1).</summary>
public partial class DebtCollectionView : VmView<DebtCollectionViewModel>
{
    /// <summary>
    /// A null event value becomes an empty string.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    private void OnMethodChanged(ChangeEventArgs e)
    {
        var code = Text(e);
        var next = Vm.Methods.FirstOrDefault(m => m.Code == code);
        if (next is not null)
        {
            // Only a code that matches one of Vm.Methods changes the selection; an unknown or
            // empty value keeps the current method.
            Vm.SelectedMethod = next;
        }
    }

    /// <summary>ملف الزبون — يفتح في حوار مضمَّن، ولا يُترك النظام بلا واجهة بسقوط المرجع.</summary>
    private async Task OpenCustomerFileAsync()
    {
        // Looked up by name at runtime, so the screen still builds and works if that dialog type
        // is absent; the button then does nothing.
        var dialog = typeof(DebtsHostView).Assembly.GetType("AlsaNor.Ui.Dialogs.CustomerFileDialog");
        if (dialog is null)
        {
            return;
        }

        // تحميله قبل الفتح: عرضه بنموذجٍ فارغ يضع «لا سجلَّ للزبون» فوق اسمه.
        var file = Session.Get<CustomerFileViewModel>();
        // With no debtor selected the dialog opens on an unloaded model.
        var picked = Vm.SelectedDebtor;
        if (picked is not null)
        {
            await file.LoadAsync(picked.CustomerId);
        }

        await Session.Get<DialogService>().ShowAsync<object>(dialog, new Dictionary<string, object?>
        {
            ["Model"] = file,
        });
    }
}
