using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// What is true of the shift the shell is stamping its header with.
/// </summary>
public interface IShellShiftFacts
{
    /// <summary>
    /// The facts of the person's open shift, or <c>null</c> when they have not
    /// taken one.
    /// </summary>
    Task<OpenShiftFacts?> FindOpenAsync(Guid appUserId, CancellationToken cancellationToken = default);
}
