using AlsaNor.Core;
using AlsaNor.Data.Reports;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>One method in the «طريقة التحصيل» choice — carries its Arabic label, so the
/// window draws <em>Code → LabelAr</em> with no second mapping to drift (Principle 7).</summary>
public sealed record DebtPaymentMethodChoice(string Code)
{
    /// <summary>
    /// The label is computed on each read from the code, so it cannot fall out of step with the
    /// code it belongs to.
    /// </summary>
    public string LabelAr => ArabicPaymentMethods.For(Code);
}

/// <summary>One line of «ذمم العملاء» — a customer and the money they owe us now.</summary>
public sealed record DebtorListRow(DebtorRow Debtor)
{
    public Guid CustomerId => Debtor.CustomerId;
    public string CustomerCode => Debtor.CustomerCode;
    public string FullName => Debtor.FullName;
    public string Phone => Debtor.Phone;
    public long BalanceMinor => Debtor.BalanceMinor;
    /// <summary>
    /// Balances are stored in thousandths and displayed as whole dinars; the rounding rule is
    /// MoneyText's.
    /// </summary>
    public string BalanceText => MoneyText.FormatWholeDinars(Money.FromMilli(Debtor.BalanceMinor));
}

/// <summary>One line of the customer's statement — a sale raised the debt, or a collection cut it.</summary>
public sealed record StatementLineRow(StatementRow Line)
{
    /// <summary>«بيع بالأجل» for a sale, «إلغاء تحصيل» for a reversed collection, «تحصيل» for a collection.</summary>
    public string KindAr => string.Equals(Line.Kind, "Sale", StringComparison.Ordinal)
        ? "بيع بالأجل"
        : string.Equals(Line.Kind, "PaymentReversal", StringComparison.Ordinal) ? "إلغاء تحصيل" : "تحصيل";
    public string BusinessDate => Line.BusinessDate;
    public string Reference => Line.Reference;
    public string AmountText => MoneyText.FormatWholeDinars(Money.FromMilli(Line.AmountMinor));
    public string RunningBalanceText => MoneyText.FormatWholeDinars(Money.FromMilli(Line.RunningBalanceMinor));
}
