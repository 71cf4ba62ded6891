using System.Collections.Generic;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// نوع الأجر — رمزُه الثابت فى النواة مع تسميتِه العربية.
/// </summary>
public static class StaffWageTypes
{
    /// <summary>
    /// These are the fixed codes saved in the record; their order is the order the drop-down shows.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = ["Monthly", "Daily", "Hourly"];

    /// <summary>
    /// تسميةُ نوع الأجر بالعربية للعرض. <c>Monthly/Daily/Hourly</c> رموزٌ ثابتة فى
    /// النواة لا تُعرض على الشاشة؛ الرمز غير المعروف يُعرض كما هو.</summary>
    public static string LabelAr(string wageType) => wageType switch
    {
        "Monthly" => "شهري",
        "Daily" => "يومي",
        "Hourly" => "بالساعة",
        _ => wageType,
    };
}
