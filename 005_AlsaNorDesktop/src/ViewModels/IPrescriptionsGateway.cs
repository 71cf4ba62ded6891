using AlsaNor.Data.Catalogue;
using AlsaNor.Data.Inventory;
using AlsaNor.Data.Prescriptions;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>Prescriptions — the lookup/entry stage and the dispense collection.</summary>
public interface IPrescriptionsGateway
{
    /// <summary>
    /// The queue the prescriptions screen lists; each row is opened through ReadAsync by its id.
    /// </summary>
    Task<IReadOnlyList<PrescriptionQueueRow>> ReadQueueAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// One prescription with its lines, read by the id CreateAsync returned.
    /// </summary>
    Task<PrescriptionDetail> ReadAsync(Guid prescriptionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a prescription for the patient and returns its id; lines are added one by one
    /// afterwards.
    /// </summary>
    Task<Guid> CreateAsync(string patientNameAr, string prescriptionDate, Guid actingAppUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null itemId records the written text unmatched, and such a line makes ReviewAsync's amount
    /// 0.
    /// </summary>
    Task<Guid> AddLineAsync(Guid prescriptionId, string writtenText, Guid? itemId, long qtyBase,
        CancellationToken cancellationToken = default);

    /// <summary>The proposal's amount (0 when a line is unmatched).</summary>
    Task<long> ReviewAsync(Guid prescriptionId, Guid pharmacistUserId, CancellationToken cancellationToken = default);

    /// <summary>One tick: pack-or-unit is the PHARMACIST'S decision made at the ticking moment.</summary>
    Task CheckLineAsync(Guid lineId, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>Dispenses a fully-ticked prescription through the sale pipeline and prints the
    /// assistant's item list.</summary>
    Task CollectAsync(Guid prescriptionId, Guid actingAppUserId, CancellationToken cancellationToken = default);

    /// <summary>The catalogue lookup for choosing a line's item, substitute, or confirm step.</summary>
    Task<IReadOnlyList<ItemCard>> SearchItemsAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>The pharmacist's picking list — read anytime, so a missing item is turned up
    /// before the customer is dispensed. This branch's stock on its <b>locations</b>, with
    /// THE SHORTEST EXPIRY first — the batch the sale's own FEFO draws next, so the piece the
    /// pharmacist is shown is the piece that leaves.</summary>
    Task<PrintedDocument> ComposeAsync(Guid prescriptionId, CancellationToken cancellationToken = default);
}
