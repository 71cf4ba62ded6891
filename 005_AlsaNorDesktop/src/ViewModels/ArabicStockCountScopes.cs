namespace AlsaNor.Desktop.ViewModels;

/// <summary>The Arabic names of the stock count scopes.</summary>
internal static class ArabicStockCountScopes
{
    /// <summary>
    /// Unknown codes fall back to the code itself, so a new scope shows untranslated rather than
    /// failing.
    /// </summary>
    public static string For(string code)
        => code switch
        {
            "Full" => "كل المخزون",
            "Location" => "موقع (رفّ)",
            "Item" => "صنف واحد",
            "Category" => "تصنيف",
            _ => code,
        };
}
