using AlsaNor.Data.Hr;
using AlsaNor.Data.Identity;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The start-up wizard's external writes — the first-owner provision and the employee and
/// shift rows it offers at the end — joined here so the wizard itself holds no service-collection
/// type.
/// </summary>
public sealed class FirstRunGateway : IFirstRunGateway
{
    private readonly FirstRunProvisioner _provisioner;
    private readonly EmployeeFileStore _employees;

    public FirstRunGateway(FirstRunProvisioner provisioner, EmployeeFileStore employees)
    {
        ArgumentNullException.ThrowIfNull(provisioner);
        ArgumentNullException.ThrowIfNull(employees);
        _provisioner = provisioner;
        _employees = employees;
    }

    /// <summary>
    /// Passes straight through, so the signed-in user it returns is the one the wizard acts with
    /// for the employee and shift rows that follow.
    /// </summary>
    public Task<SignedInUser> ProvisionAsync(FirstRunDetails details, CancellationToken cancellationToken = default)
        => _provisioner.ProvisionAsync(details, cancellationToken);

    public Task<Guid> AddEmployeeAsync(string employeeCode, string fullNameAr, string jobTitle,
        long baseWageMilli, string wageType, Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _employees.CreateAsync(employeeCode, fullNameAr, jobTitle, string.Empty, string.Empty,
            baseWageMilli, wageType, actingAppUserId, cancellationToken);

    public Task<Guid> AddWorkShiftAsync(string nameAr, int startMinuteOfDay, int graceMinutes, int? endMinuteOfDay,
        Guid actingAppUserId, CancellationToken cancellationToken = default)
        => _employees.CreateShiftAsync(nameAr, startMinuteOfDay, graceMinutes, endMinuteOfDay, actingAppUserId, cancellationToken);
}
