namespace AlsaNor.Core.Security;

/// <summary>
/// The operations that need the owner's approval, and when: always, or once the measured figure (money in
/// thousandths, units, percent) reaches the threshold stored under the operation's setting key. A threshold
/// of 0 puts every non-zero figure behind approval.
/// </summary>
public static class OwnerApprovalMatrix
{
    /// <summary>Every operation of the matrix.</summary>
    public static IReadOnlyList<ApprovalOperation> Operations { get; } =
    [
        new("WriteOffStock", PosPermission.WriteOffStock, ApprovalThresholdKind.Always, null, 0),
        new("LargeExpense", PosPermission.RecordCashExpense, ApprovalThresholdKind.MoneyMilli,
            "approval.large_expense_amount", 0),
        new("StockCountShortage", PosPermission.PostStockCount, ApprovalThresholdKind.Units,
            "approval.stock_count_shortage_units", 0),
        new("PriceCut", PosPermission.ChangePrices, ApprovalThresholdKind.Percent,
            "approval.price_cut_percent", 0),
    ];

    /// <summary>The <c>app_settings</c> keys the thresholds are stored under.</summary>
    public static IReadOnlyList<string> SettingKeys { get; } =
        Operations.Where(operation => operation.SettingKey is not null).Select(operation => operation.SettingKey!).ToArray();

    /// <summary>The operation named <paramref name="name"/>.</summary>
    /// <exception cref="ArgumentException">No operation has that name.</exception>
    public static ApprovalOperation For(string name) =>
        Operations.FirstOrDefault(operation => string.Equals(operation.Name, name, StringComparison.Ordinal))
        ?? throw new ArgumentException($"'{name}' is not an operation of the owner's approval matrix.", nameof(name));

    /// <summary>Whether <paramref name="measured"/> needs approval against <paramref name="threshold"/>.</summary>
    public static bool NeedsApproval(ApprovalOperation operation, long measured, long threshold)
    {
        ArgumentNullException.ThrowIfNull(operation);
        return operation.Kind == ApprovalThresholdKind.Always
            || (measured > 0 && measured >= threshold);
    }

    /// <summary>
    /// How far <paramref name="newPrice"/> cuts <paramref name="oldPrice"/>, in whole percent rounded down;
    /// 0 for a rise, no change or no old price.
    /// </summary>
    public static long PercentReduction(long oldPrice, long newPrice) =>
        oldPrice <= 0 || newPrice >= oldPrice ? 0 : (oldPrice - newPrice) * 100 / oldPrice;
}
