namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Persisted batch status codes (<c>ItemBatch.Status</c>) rendered in Arabic
/// for a TextBlock.
/// </summary>
internal static class BatchStatusText
{
    /// <summary>
    /// An unknown status code falls through and is shown raw rather than throwing, so a newly added
    /// status still renders.
    /// </summary>
    public static string For(string status) => status switch
    {
        "Active" => "فعّالة",
        "Depleted" => "منتهية الكمية",
        "Expired" => "منتهية الصلاحية",
        "Quarantined" => "محجوزة",
        "Recalled" => "مسحوبة",
        _ => status,
    };
}
