/*
 * Loads a matched prescription into a fresh basket and learns search names from the items the
 * seller picks. Both paths feed the same add-item and repricing flow as manual entry.
 */
using AlsaNor.Data.Sales;

namespace AlsaNor.Desktop.ViewModels;

public sealed partial class PosSaleViewModel
{
    public Guid? PrescriptionId { get; private set; }

    public async Task DispensePrescriptionAsync(
        Guid prescriptionId,
        IReadOnlyList<(Guid ItemId, long QtyBase)> matched,
        int unmatchedCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(matched);

        // ResetBasket clears PrescriptionId and gives the basket a new DraftId, so the id must be
        // set after it. Each AddItemAsync call then reprices, and it throws if a matched quantity
        // is below 1.
        ResetBasket();
        PrescriptionId = prescriptionId;
        foreach (var (itemId, qtyBase) in matched)
        {
            await AddItemAsync(itemId, qtyBase, cancellationToken).ConfigureAwait(true);
        }

        StatusMessageAr = $"وصفةٌ مصروفة: {matched.Count} سطرًا في السلّة" +
                          (unmatchedCount == 0
                               ? "."
                               : $"، و{unmatchedCount} سطرًا لم يُطابَق بصنفٍ فلم يدخل — راجعها على شاشة الوصفات.");
    }

    /// <summary>
    /// يسجّل آخر نصٍّ بُحث به اسمًا للصنف الذي اختير من نتائجه، ثم يُفرغه فلا يُسجَّل إلّا مرّة.
    /// </summary>
    private async Task LearnFromChoiceAsync(Guid itemId, CancellationToken cancellationToken)
    {
        // The text is cleared before the await, so a second add started while this record is
        // pending finds it empty and does not record the same name twice.
        var query = _lastSearchText;
        _lastSearchText = string.Empty;
        if (query.Length == 0)
        {
            return;
        }

        if (await _catalogue.RecordSearchChoiceAsync(query, itemId, cancellationToken).ConfigureAwait(true))
        {
            StatusMessageAr = $"«{query}» صارت اسمًا لهذا الصنف في هذه الصيدلية.";
        }
    }
}
