/*
 * Turns an allocation result into one of four shortage routes. It also reports whether the sale
 * may go on and builds the Arabic message shown for each route.
 */
namespace AlsaNor.Core.Inventory;

public static class ShortageRouting
{
    public static ShortageRoute For(AllocationResult allocation)
    {
        ArgumentNullException.ThrowIfNull(allocation);

        // A complete allocation needs no route, whatever the expiry figures say.
        if (allocation.IsComplete)
        {
            return ShortageRoute.None;
        }

        // With no expired stock on the shelf, the missing quantity is not in stock at all, so the
        // gap is recorded as an adjustment and the sale continues.
        if (allocation.ExpiredQtyOnShelfBase == 0)
        {
            return ShortageRoute.RecordAdjustmentAndProceed;
        }

        // When expired stock exists, BlockedByExpiryOnly selects RefuseExpired; otherwise the
        // route is PartlyExpired.
        return allocation.BlockedByExpiryOnly ? ShortageRoute.RefuseExpired : ShortageRoute.PartlyExpired;
    }

    /// <summary>
    /// Only the two routes that involve no expired stock let the sale continue; both expiry routes
    /// block it.
    /// </summary>
    public static bool CanProceed(ShortageRoute route) =>
        route is ShortageRoute.None or ShortageRoute.RecordAdjustmentAndProceed;

    public static string MessageAr(ShortageRoute route, string itemNameAr, long requestedQtyBase, long availableQtyBase)
    {
        // The name must be non-blank even for None, which still returns an empty string.
        ArgumentException.ThrowIfNullOrWhiteSpace(itemNameAr);

        // Invariant culture formats the quantities as plain digits with no group separators. Only
        // the adjustment message uses the requested and available quantities.
        return route switch
        {
            ShortageRoute.None => string.Empty,
            ShortageRoute.RecordAdjustmentAndProceed => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{itemNameAr}: المطلوب {requestedQtyBase}، المتاح المسجَّل {availableQtyBase}. سجّل سبب الفرق وتابع البيع."),
            ShortageRoute.RefuseExpired => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{itemNameAr}: الكمية الناقصة موجودة على الرف لكنها منتهية الصلاحية — لا يجوز صرفها. استخدم [مرتجع مورّد] من شاشة الصلاحية."),
            ShortageRoute.PartlyExpired => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{itemNameAr}: جزء من النقص غير موجود أصلًا وجزء منه على الرف منتهي الصلاحية — والمنتهي لا يجوز صرفه. استخدم [مرتجع مورّد] من شاشة الصلاحية."),
            _ => throw new ArgumentOutOfRangeException(nameof(route), route, "Unhandled shortage route."),
        };
    }
}
