using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Components;
using AlsaNor.Ui.Screens.Stock;

namespace AlsaNor.Ui.Screens;

public partial class InventoryView
{
    /// <summary>
    /// ذاكرةُ علامات المخزون للجلسة، تُبثّ عبر <c>CascadingValue</c> في العرض.
    /// </summary>
    private readonly InventoryTabMemory _memory = new();

    /// <summary>تعريفُ كلّ علامةٍ: عنوانُها، واسمُ مكوّنها، واختيارُ نموذجها من نموذج المخزون.</summary>
    /// <param name="Header">عنوانُ العلامة.</param>
    /// <param name="View">الاسمُ المختصرُ للمكوّن — يُكوَّن الاسمُ الكاملُ مع فضاء الأسماء.</param>
    /// <param name="Model">يختار نموذج الشاشة من نموذج المخزون — أيّ فتحةٍ في الكائن يعيش فيها.</param>
    private sealed record InventoryTab(string Header, string View, Func<InventoryViewModel, object> Model);

    /// <summary>
    /// علاماتُ المخزون بترتيب عرضها؛ رقمُ العلامة هو موضعُها في هذه القائمة.
    /// </summary>
    private static readonly InventoryTab[] Tabs =
    [
        new("الاستلام", "ReceivingView", vm => vm.Receiving),
        new("الصلاحيات", "ExpiryDashboardView", vm => vm.Expiry),
        new("مرتجعات المورّدين", "SupplierReturnView", vm => vm.SupplierReturns),
        new("تصحيح الرصيد", "StockCorrectionView", vm => vm.StockCorrection),
        new("الجرد", "StockCountView", vm => vm.StockCount),
        new("بطاقة الصنف", "ItemCardView", vm => vm.ItemCard),
        new("المورّدون", "SupplierCardView", vm => vm.SupplierCard),
        new("الإتلاف", "StockWriteOffView", vm => vm.StockWriteOff),
        new("تنبؤ الطلب", "ForecastView", vm => vm.Forecast),
        new("كارت الصنف", "ItemLedgerView", vm => vm.ItemLedger),
        new("حسابات المورّدين", "SupplierAccountView", vm => vm.SupplierAccount),
        new("الأصناف", "StockLookupView", vm => vm.StockLookup),
        new("وين الدواء؟", "DrugLocatorView", vm => vm.DrugLocator),
        new("مرادفات البحث", "SearchSynonymsView", vm => vm.SearchSynonyms),
        new("الرفوف والمواقع", "ShelfRegisterView", vm => vm.ShelfRegister),
        new("الأقسام المرقّمة", "SectionRegisterView", vm => vm.SectionRegister),
        new("المادّة الفعّالة", "IngredientRegisterView", vm => vm.IngredientRegister),
        new("التسمية العلاجيّة", "TherapeuticGroupView", vm => vm.TherapeuticGroup),
    ];

    /// <summary>
    /// علاماتُ الشريط — المفاتيحُ أرقامُ العلامات نصًّا، والتسمياتُ عناوينُها.
    /// </summary>
    private static readonly IReadOnlyList<(string Key, string Label)> TabList =
        Tabs.Select((t, i) => (i.ToString(CultureInfo.InvariantCulture), t.Header)).ToArray();

    /// <summary>العلامةُ المختارة، أو <c>null</c> حين يقع الرقمُ خارج الشريط.</summary>
    private InventoryTab? Current =>
        Vm.SelectedIndex is >= 0 && Vm.SelectedIndex < Tabs.Length
            ? Tabs[Vm.SelectedIndex]
            : null;

    /// <summary>
    /// يبحث عن مكوّن العلامة باسمه في فضاء أسماء الشاشات داخل هذا التجمّع.
    /// </summary>
    /// <param name="view">الاسمُ المختصر (<c>ReceivingView</c>...).</param>
    /// <returns>المكوّن، أو <c>null</c> حين لم تُنقل الشاشةُ بعد.</returns>
    private static Type? ComponentFor(string view) =>
        typeof(InventoryView).Assembly.GetType($"{typeof(InventoryView).Namespace}.{view}");

    /// <summary>
    /// يربط نموذجَ العلامة بالمعلمة التي تطلبه — أو بلا معلماتٍ للشاشة
    /// التي لا تطلبه.
    /// </summary>
    /// <param name="type">مكوّن العلامة.</param>
    /// <param name="tab">العلامة.</param>
    /// <returns>قاموسُ المعلمات.</returns>
    private Dictionary<string, object?> ParametersFor(Type type, InventoryTab tab)
    {
        // The selector runs on every render, so the component always receives the model that
        // currently sits in that slot of the inventory model.
        var model = tab.Model(Vm);
        // "Model" is passed only when the component declares a property with that name and its
        // type accepts the selected model; otherwise the component gets no parameters.
        return type.GetProperty("Model") is { PropertyType: { } t } && t.IsInstanceOfType(model)
            ? new() { ["Model"] = model }
            : new();
    }

    /// <summary>
    /// Tab keys are the tab's position written with invariant digits, so parsing them back yields
    /// the index into Tabs, for example "4" selects the count tab.
    /// </summary>
    private void Select(string key)
    {
        // NumberStyles.None rejects signs, spaces and separators, so a malformed key leaves the
        // selection unchanged. An index that parses but lies beyond the list is stored as is;
        // Current then yields null and nothing is shown.
        if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            Vm.SelectedIndex = index;
        }
    }
}
