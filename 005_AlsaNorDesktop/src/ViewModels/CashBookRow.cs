using AlsaNor.Core;
using AlsaNor.Data.Reports;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One row of the account statement: the gateway's typed <c>CashBookLine</c>
/// seen through Arabic display text — the class wording, the amount, and the
/// detail a clerk scans. The gateway already named these facts; this only words
/// them.
/// </summary>
public sealed class CashBookRow
{
    /// <summary>
    /// Creates the row over one gateway line.
    /// </summary>
    /// <param name="line">The typed line the gateway produced.</param>
    /// <exception cref="ArgumentNullException"><paramref name="line"/> is <c>null</c>.</exception>
    public CashBookRow(CashBookLine line)
    {
        // The row keeps the line itself, and every display property reads from it on each access
        // rather than copying values at construction.
        ArgumentNullException.ThrowIfNull(line);
        Line = line;
    }

    /// <summary>The typed line this row displays.</summary>
    public CashBookLine Line { get; }

    /// <summary>The movement's class in Arabic.</summary>
    public string ClassAr => ClassOf(Line);

    /// <summary>The class wording for one line — one wording, every display.</summary>
    /// <param name="line">The typed line the gateway produced.</param>
    /// <returns>The Arabic class label the desk shows.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="line"/> is <c>null</c>.</exception>
    public static string ClassOf(CashBookLine line)
    {
        // ClassOf is static so other displays can share this wording; it checks the line itself
        // because it can be called without a row.
        ArgumentNullException.ThrowIfNull(line);
        return line.Class switch
        {
            CashBookClass.OpeningFloat => "افتتاح",
            CashBookClass.CashSale => "نقد",
            CashBookClass.CreditSale => "أجل",
            CashBookClass.Return => "إرجاع",
            CashBookClass.Expense => line.IsReversal ? "مصروف (قيد عكسي)" : "مصروف",
            CashBookClass.EmployeeAdvance => "سلفة موظّف",
            CashBookClass.SupplierPayment => "تسديد مورّد",
            _ => OtherClassAr(line.MovementType),
        };
    }

    /// <summary>
    /// Movement types outside the known set fall through unchanged, so an unrecognised type still
    /// shows its raw name rather than a blank class cell.
    /// </summary>
    private static string OtherClassAr(string movementType) => movementType switch
    {
        "BankDrop" => "إيداع في المصرف",
        "Handover" => "تسليم نقد",
        "PayIn" => "إيداع في الدرج",
        "SupplierPayment" => "تسديد مورّد",
        "InsuranceSettlement" => "تسوية تأمين",
        "DrawerOpenNoSale" => "فتح الدرج بلا بيع",
        "ClosingCount" => "عدّ الإغلاق",
        _ => movementType,
    };

    /// <summary>"داخل" for an inbound amount, "خارج" for an outbound one.</summary>
    public string DirectionAr => Line.IsInbound ? "داخل" : "خارج";

    /// <summary>The absolute dinar amount, worded as whole dinars.</summary>
    public string AmountAr => MoneyText.FormatWholeDinars(Money.FromMilli(Math.Abs(Line.AmountMinor)));

    /// <summary>The detail a clerk scans: the expense category, else the reason.</summary>
    public string DetailAr =>
        string.IsNullOrEmpty(Line.ExpenseCategoryAr) ? Line.ReasonAr : Line.ExpenseCategoryAr!;

    /// <summary>The handler's name, as captured.</summary>
    public string ActorAr => Line.ActorDisplayName;
}
