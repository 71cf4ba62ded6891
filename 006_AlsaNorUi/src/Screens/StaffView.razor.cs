using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using AlsaNor.Core.Hr;
using AlsaNor.Data.Hr;
using AlsaNor.Desktop.ViewModels;
using AlsaNor.Ui.Infrastructure;

namespace AlsaNor.Ui.Screens;

/// <summary>
/// شاشة الموظفين: دفتر الموظفين بتبويبات
/// (ملف الموظف · كشف الحضور · كشف الراتب · الانضباط · السلف).
///
/// كلُّ حالةٍ وأمرٍ في <c>StaffViewModel</c>؛ والتبويبُ المختار حالةُ عرضٍ محلّيّة.
/// </summary>
public partial class StaffView : VmView<StaffViewModel>
{
    // (file · sheet · payslip · discipline · advances)
    private static readonly IReadOnlyList<(string Id, string LabelAr)> Tabs =
    [
        ("file", "ملف الموظف"),
        ("sheet", "كشف الحضور"),
        ("payslip", "كشف الراتب"),
        ("discipline", "الانضباط"),
        ("advances", "السلف"),
    ];

    /// <summary>
    /// Must equal an Id in Tabs.
    /// </summary>
    private string _tab = "file";

    // قيمةُ حدثِ الإدخال نصًّا، وفارغٌ إن لم تكن.
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;

    // قوائمُ الاختيار: يُختار البندُ المطابقُ من قائمة النموذج.
    private void OnWageTypeChanged(ChangeEventArgs e)
    {
        var code = Text(e);
        // Exact, case-sensitive code match; an unmatched or empty code clears the wage type to
        // null.
        Vm.SelectedWageType = Vm.WageTypes.FirstOrDefault(
            c => string.Equals(c.Code, code, StringComparison.Ordinal));
    }

    private void OnShiftChanged(ChangeEventArgs e)
    {
        // Empty or non-Guid text clears the shift, and a Guid with no matching shift also yields
        // null.
        Vm.SelectedShift = Guid.TryParse(Text(e), out var id)
            ? Vm.Shifts.FirstOrDefault(s => s.Id == id)
            : null;
    }

    private void OnKioskIdentityChanged(ChangeEventArgs e)
    {
        Vm.SelectedKioskIdentity = Guid.TryParse(Text(e), out var id)
            ? Vm.KioskIdentities.FirstOrDefault(k => k.Id == id)
            : null;
    }

    private void OnLevelChanged(ChangeEventArgs e)
    {
        // Unlike the other lists, text that does not parse as a level leaves the previous level
        // selected instead of clearing it.
        if (Enum.TryParse<DisciplineLevel>(Text(e), out var level))
        {
            Vm.SelectedDisciplineLevel = level;
        }
    }
}
