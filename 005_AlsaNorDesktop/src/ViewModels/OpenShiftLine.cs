using System.Globalization;
using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One shift waiting on this machine, shaped for the screen.
/// </summary>
/// <remarks>
/// Money is stored in thousandths and reaches the page already spelled in dinars, formatted with the
/// invariant culture.
/// </remarks>
public sealed record OpenShiftLine(OpenShiftOnThisDevice Row, long NowUtcMs)
{
    /// <summary>The opener's name, marked when the shift is the signed-in session's own.</summary>
    public string WhoAr => Row.IsThisSession ? $"{Row.OpenedByNameAr} — أنت" : Row.OpenedByNameAr;

    /// <summary>The number printed on the shift report — what a clerk reads to a manager on a call.</summary>
    public string SessionNumber => Row.SessionNumber;

    /// <summary>
    /// Elapsed time is floored to whole minutes and then hours. A clock behind the open time shows
    /// zero, not a negative. For example, 1,500 minutes gives 25 hours, shown as 1 day and 1 hour.
    /// </summary>
    public string OpenForAr
    {
        get
        {
            var minutes = Math.Max(0, (NowUtcMs - Row.OpenedAtUtcMs) / 60_000);
            if (minutes < 60) return string.Create(CultureInfo.InvariantCulture, $"منذ {minutes} دقيقة");
            var hours = minutes / 60;
            return hours < 24
                ? string.Create(CultureInfo.InvariantCulture, $"منذ {hours} ساعة")
                : string.Create(CultureInfo.InvariantCulture, $"منذ {hours / 24} يومًا و{hours % 24} ساعة");
        }
    }

    public string OpeningFloatAr => Money(Row.OpeningFloatAmount);

    /// <summary>The sales total of that shift.</summary>
    public string SalesAr => Money(Row.TotalSalesAmount);

    /// <summary>
    /// Thousandths become dinars by decimal division and are rounded to whole dinars with grouping.
    /// For example, 1,234,400 becomes "1,234 د.ع", so fractions are never shown.
    /// </summary>
    private static string Money(long milli)
        => string.Create(CultureInfo.InvariantCulture, $"{milli / 1000m:N0} د.ع");
}
