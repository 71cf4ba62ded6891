namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The Arabic words for the return window's combo-box codes — the wire codes stay
/// English; the pharmacist sees Arabic.
/// </summary>
public static class SaleReturnLabels
{
    /// <summary>
    /// An unknown code falls through as its own text, so a new wire code still shows, just
    /// untranslated.
    /// </summary>
    public static string RefundMethodAr(string method) => method switch
    {
        "Cash" => "نقدًا",
        "Card" => "بطاقة",
        "Exchange" => "استبدال",
        _ => method,
    };

    public static string ReasonAr(string reason) => reason switch
    {
        "CustomerChange" => "الزبون غيّر رأيه",
        "WrongItem" => "صنف خاطئ",
        "Damaged" => "تالف",
        "Expired" => "منتهي الصلاحية",
        "SideEffect" => "أعراض جانبية",
        "Other" => "أخرى",
        _ => reason,
    };

    /// <summary>
    /// Damaged and Expired share their wording with the reason labels, but these are separate
    /// switches, so changing one does not change the other.
    /// </summary>
    public static string ConditionAr(string condition) => condition switch
    {
        "Sellable" => "صالح للبيع",
        "Damaged" => "تالف",
        "Expired" => "منتهي الصلاحية",
        "Opened" => "مفتوح",
        _ => condition,
    };
}
