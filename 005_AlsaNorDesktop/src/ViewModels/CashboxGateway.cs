/*
 * Forwards every cashbox call unchanged to one of five injected Data-layer services, so results,
 * exceptions and cancellation all come straight from those services. It keeps no state beyond
 * those references and adds no validation, caching or required order between calls.
 */
using AlsaNor.Data.Reports;
using AlsaNor.Data.Sales;
using AlsaNor.Data.Settings;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The production <see cref="ICashboxGateway"/>. A thin wrapper over the Data layer, which
/// supplies the reads and runs the expense transaction; the cash session id is the caller's.
/// </summary>
public sealed class CashboxGateway : ICashboxGateway
{
    private readonly ExpenseService _expenses;
    private readonly ExpenseCategoryStore _categories;
    private readonly CashBookReader _cashBook;
    private readonly ApprovalThresholdReader _thresholds;
    private readonly DrawerCashService _drawer;

    public CashboxGateway(
        ExpenseService expenses,
        ExpenseCategoryStore categories,
        CashBookReader cashBook,
        ApprovalThresholdReader thresholds,
        DrawerCashService drawer)
    {
        // Each service is null-checked here, so a missing dependency fails at construction instead
        // of on the first call that forwards to it.
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(cashBook);
        ArgumentNullException.ThrowIfNull(thresholds);
        ArgumentNullException.ThrowIfNull(drawer);
        _drawer = drawer;
        _expenses = expenses;
        _categories = categories;
        _cashBook = cashBook;
        _thresholds = thresholds;
    }

    public Task<IReadOnlyList<ExpenseCategoryListing>> ReadCategoriesAsync(CancellationToken cancellationToken = default) =>
        _categories.ListAsync(cancellationToken);

    public Task<Guid> CreateCategoryAsync(string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default) =>
        _categories.CreateAsync(nameAr, actingAppUserId, cancellationToken);

    /// <summary>
    /// Recording here and reversal below go through the same expense service instance.
    /// </summary>
    public Task<RecordedExpense> RecordAsync(ExpenseRequest request, CancellationToken cancellationToken = default) =>
        _expenses.RecordAsync(request, cancellationToken);

    public Task<RecordedDrawerCash> RecordDrawerCashAsync(DrawerCashRequest request, CancellationToken cancellationToken = default) =>
        _drawer.RecordAsync(request, cancellationToken);

    /// <summary>
    /// The nullable approver id is passed on as given; this wrapper does not compare it against the
    /// approval thresholds it can also read.
    /// </summary>
    public Task<RecordedExpense> ReverseAsync(
        Guid expenseId,
        string noteAr,
        Guid actingAppUserId,
        Guid? approvedByUserId,
        CancellationToken cancellationToken = default) =>
        _expenses.ReverseAsync(expenseId, noteAr, actingAppUserId, approvedByUserId, cancellationToken);

    /// <summary>
    /// The cash session id is whatever the caller passes; this class neither stores nor looks up a
    /// current session.
    /// </summary>
    public Task<CashBook> ReadCashBookAsync(Guid cashSessionId, CancellationToken cancellationToken = default) =>
        _cashBook.ReadAsync(cashSessionId, cancellationToken);

    public Task<ApprovalThresholds> ReadApprovalThresholdsAsync(CancellationToken cancellationToken = default) =>
        _thresholds.ReadAsync(cancellationToken);
}
