namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// خيارُ نوع الأجر فى القائمة المنسدلة — الرمزُ الثابت يحفظه السجلّ، والتسمية
/// العربية تُعرض.</summary>
public sealed record WageTypeChoice(string Code)
{
    /// <summary>
    /// The code is what gets saved; only this label is shown.
    /// </summary>
    public string LabelAr => StaffWageTypes.LabelAr(Code);
}
