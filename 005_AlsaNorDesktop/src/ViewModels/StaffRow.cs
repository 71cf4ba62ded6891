/*
 * Wraps an employee file as a staff-screen row. The role joins the job title and department when a
 * department is set. The wage is the base milli amount formatted by MoneyText, followed by the
 * wage-type label.
 */
using AlsaNor.Core;
using AlsaNor.Core.Attendance;
using AlsaNor.Data.Hr;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// صفّ شاشة الموظفين — اسمُ الموظف ووظيفتُه وأجرُه.</summary>
public sealed record StaffRow(EmployeeFile File)
{
    public Guid Id => File.Id;
    public string NameAr => File.FullNameAr;

    public string RoleAr => File.DepartmentAr.Length == 0
        ? File.JobTitle
        : $"{File.JobTitle} · {File.DepartmentAr}";

    public string WageAr => $"{MoneyText.FormatWholeDinars(Money.FromMilli(File.BaseWageMilli))} د.ع · {StaffWageTypes.LabelAr(File.WageType)}";
}
