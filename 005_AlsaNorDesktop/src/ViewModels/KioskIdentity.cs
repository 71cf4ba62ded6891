namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// هوية الكشك وربطُها بملف الموظف.</summary>
public sealed record KioskIdentity(Guid Id, string FullName, Guid? HrEmployeeId, bool IsActive);
