namespace AlsaNor.Data.Sync;

/// <summary>
/// Which synced areas the <b>cloud-restore projection</b> (v1.2.3, pull-side
/// <i>apply</i> of foreign rows) actually writes into the local store, and the
/// honest Arabic an operator sees before relying on it. Single source of truth
/// for the phase-history wizard, so the steps, the warning, and the pure
/// coverage test agree.
/// </summary>
/// <remarks>
/// Scope (sync_plan.md v1.2.3 + v1.4.4). PROJECTED (both the money <b>and</b>
/// operational sets — the master projectors show the restored inventory as
/// quantities and batches rather than ingredients alone): the core accounting
/// tables — CashSession, CashMovement, Sale, SaleLine, SaleReturn, SaleReturnLine,
/// Payment, + expense-category registry — plus Item, ItemBatch, StockMovement.
/// (v1.4.4: Customers + CustomerPayments are NOW projected (scalar pins first);
/// v1.4.5: Expenses + ExpenseLines are NOW projected (see <see cref="ProjectedEntityTypes"/>).)
/// </remarks>
public static class SyncProjectionCoverage
{
    /// <summary>Arabic status text shown once a restore has completed.</summary>
    public const string RecoveredStatusAr = "تمّت الاستعادة";

    /// <summary>Entity <c>$type</c>s the projection writes (see
    /// <c>SyncRestoreApplicationSource</c>). Anything else is unprojected.</summary>
    public static readonly string[] ProjectedEntityTypes =
        ["CashMovement", "CashSession", "Customer", "CustomerPayment", "Expense", "ExpenseCategory", "Item", "ItemBatch", "Payment", "Sale", "SaleLine", "SaleReturn", "SaleReturnLine", "StockMovement"];

    /// <summary>Synced areas NOT projected, named in Arabic for the restore
    /// warning. Empty since v1.4.5 ({Customer, CustomerPayment} since v1.4.4,
    /// {Expense, ExpenseLine} since v1.4.5).</summary>
    public static readonly string[] UnprojectedAreasAr = [];

    /// <summary>Arabic title for the destructive restore's boundary warning.</summary>
    public static readonly string WarningTitleAr = UnprojectedAreasAr.Length == 0
        ? "ما يعود عند الاسترجاع من السحابة"
        : "الاسترجاع من السحابة غير مكتمل في هذا الإصدار";

    /// <summary>Arabic body: what returns, and — when any area is unprojected —
    /// what does <b>not</b>.</summary>
    public static readonly string WarningBodyAr = UnprojectedAreasAr.Length == 0
        ? "الاسترجاع يُعيد بيانات الصيدلية كلّها إلى هذا الجهاز: الأصناف والمخزون والصندوق والفواتير والمرتجعات والزبائن وديونهم والمصاريف والمورّدين وفواتيرهم والموظفين والمستخدمين."
        : "الاسترجاع يُعيد الأصناف ودفعاتها وحركة المخزون وجلسات الصندوق وحركاته والفواتير بسطورها وتفاصيل الدفع والمرتجعات بسطورها والزبائن وتحصيلات ديونهم والمصاريف وبنودها وسلف الموظفين فقط. "
        + string.Join("، ", UnprojectedAreasAr)
        + " لا تعود إلى هذا الجهاز، وتبقى موجودة على السحابة فقط. راجعها من تطبيق الويب قبل الاعتماد على أرقام هذا الجهاز.";

    /// <summary>True when the cloud-restore projection handles this entity <c>$type</c>.</summary>
    public static bool IsProjected(string entityType) =>
        Array.Exists(ProjectedEntityTypes, t => string.Equals(t, entityType, StringComparison.Ordinal));
}
