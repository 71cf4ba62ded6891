using AlsaNor.Data;
using AlsaNor.Data.Prescriptions;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// The engine behind the clinical work surface: reads the validated, still-open
/// queue, opens one prescription in full, and asks the duplicate guardian
/// whether a saved set repeats one salt. Every rule is the data layer's; this
/// only brokers them to the view model.
/// </summary>
public sealed class ClinicalLayerGateway : IClinicalLayerGateway
{
    /// <summary>
    /// Both services are held for the gateway's lifetime; every read below delegates to them
    /// without caching, so each call reaches the data layer afresh.
    /// </summary>
    private readonly PrescriptionService _prescriptions;
    /// <summary>
    /// The guardian receives item ids only, so the caller must pass the distinct set; a repeated id
    /// in the list may count as a second carrier of its own salt.
    /// </summary>
    private readonly DuplicateTherapyReader _duplicates;

    /// <summary>
    /// Creates the gateway over one workstation's prescription services.
    /// </summary>
    /// <param name="prescriptions">The prescription queue and detail reader.</param>
    /// <param name="duplicates">The duplicate-therapy guardian.</param>
    /// <exception cref="ArgumentNullException">Either service is <c>null</c>.</exception>
    public ClinicalLayerGateway(PrescriptionService prescriptions, DuplicateTherapyReader duplicates)
    {
        // Null checks run before either field is assigned, so a half-built gateway never exists;
        // an unresolved service fails here, not at the first queue read.
        ArgumentNullException.ThrowIfNull(prescriptions);
        ArgumentNullException.ThrowIfNull(duplicates);
        _prescriptions = prescriptions;
        _duplicates = duplicates;
    }

    /// <summary>
    /// The validated, undispensed prescriptions awaiting the counter's release.
    /// </summary>
    /// <param name="cancellationToken">Passed on to the prescription service.</param>
    /// <returns>A task producing the still-open queue.</returns>
    public Task<IReadOnlyList<PrescriptionQueueRow>> ReadQueueAsync(CancellationToken cancellationToken = default)
        => _prescriptions.ReadQueueAsync(cancellationToken);

    /// <summary>
    /// Reads one prescription with its patient and every line.
    /// </summary>
    /// <param name="prescriptionId">The prescription to open.</param>
    /// <param name="cancellationToken">Passed on to the prescription service.</param>
    /// <returns>A task producing the detail.</returns>
    public Task<PrescriptionDetail> ReadPrescriptionAsync(Guid prescriptionId, CancellationToken cancellationToken = default)
        => _prescriptions.ReadAsync(prescriptionId, cancellationToken);

    /// <summary>
    /// Names every coarse salt carried twice or more, with which items carry it,
    /// and the full catalogue reading.
    /// </summary>
    /// <param name="itemIds">The distinct item ids the prescription names.</param>
    /// <param name="cancellationToken">Passed on to the duplicate-therapy reader.</param>
    /// <returns>A task producing the duplicate findings and the catalogue reading.</returns>
    public Task<(IReadOnlyList<DuplicatedIngredient> Findings, IReadOnlyList<CarriedBy> Catalogue)> CheckAsync(
        IReadOnlyList<Guid> itemIds,
        CancellationToken cancellationToken = default)
        => _duplicates.ReadAsync(itemIds, cancellationToken);
}
