using Microsoft.AspNetCore.Components;
using AlsaNor.Desktop.Services;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Dialogs;

/// <summary>
/// نافذة آخر المبيعات بالترتيب، واختيار فاتورة تعرض ما فيها
/// لاختيار ما سيُرجع. لا تردّ نتيجة: تنفّذ المرتجع وتبقى مفتوحة.
/// </summary>
public partial class SaleHistoryDialog : VmView<SaleHistoryViewModel>
{
    [Parameter]
    public DialogReference? Dialog { get; set; }

    /// <summary>
    /// Loading only on the first render means closing and reopening the dialog reloads, while later
    /// re-renders do not; the refresh button runs the same command for a manual reload.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // التحميل لا يصل إلى الصفحة: ينفَّذ بعد الطبقة.
            await Run(Vm.LoadCommand);
        }
    }

    private async Task ExportAsync()
    {
        // The outcome message stays visible until the next export or print replaces it.
        ExportOutcome outcome = await Session.Get<GridExportService>().ExportAsync(Vm);
        _exportMessage = outcome.MessageAr;
    }

    private async Task PrintListAsync()
    {
        ExportOutcome outcome = await Session.Get<GridExportService>().PrintAsync(Vm);
        _exportMessage = outcome.MessageAr;
    }
}
