namespace AlsaNor.Data.Prescriptions;

/// <summary>The stored prescription statuses (<c>Draft → Reviewed → Collected</c>) and their Arabic labels.</summary>
public static class PrescriptionStatuses
{
    public const string Draft = "Draft";
    public const string Reviewed = "Reviewed";
    public const string Collected = "Collected";

    /// <summary>The Arabic label for a status; an unknown status is shown as it is stored.</summary>
    public static string LabelAr(string status) => status switch
    {
        Draft => "مسوّدة",
        Reviewed => "مراجَعة",
        Collected => "مُسلَّمة",
        _ => status,
    };
}
