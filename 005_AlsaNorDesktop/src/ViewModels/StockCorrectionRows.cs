using System.Globalization;
using AlsaNor.Data.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>A batch offered for stock correction, presented for the correction page.</summary>
public sealed record CorrectableBatchRow(CorrectableBatch Batch)
{
    public Guid ItemBatchId => Batch.ItemBatchId;

    public string BatchNo => Batch.BatchNo;

    public string ExpiryDate => Batch.ExpiryDate;

    public string StatusText => BatchStatusText.For(Batch.Status);

    /// <summary>
    /// Invariant culture keeps the count free of local digit or separator formatting.
    /// </summary>
    public string OnHandText => Batch.QtyOnHandBase.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// "N0" with invariant culture rounds to whole numbers and uses comma group separators, e.g.
    /// 12345 becomes "12,345".
    /// </summary>
    public string UnitCostText => Batch.UnitCostMilli.ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>One selectable correction reason, labelled with the shared Arabic summary.</summary>
public sealed record CorrectionReasonChoice(string Code)
{
    /// <summary>
    /// The label is looked up on each read, not stored with the record.
    /// </summary>
    public string LabelAr => ArabicCorrectionReasons.For(Code);
}
