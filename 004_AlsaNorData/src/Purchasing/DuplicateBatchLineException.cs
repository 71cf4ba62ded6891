using System.Globalization;

namespace AlsaNor.Data.Purchasing;

/// <summary>
/// A delivery names the same item, batch number and expiry on two lines, which would make two
/// batches under one identity. Nothing is written.
/// </summary>
public sealed class DuplicateBatchLineException : ArgumentException
{
    public DuplicateBatchLineException(Guid itemId, string batchNo, string expiryDate)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Item {0} appears twice with batch '{1}' and expiry {2}; merge the two lines into one.",
            itemId, batchNo, expiryDate))
    {
        ItemId = itemId;
        BatchNo = batchNo;
        ExpiryDate = expiryDate;
    }

    public Guid ItemId { get; }
    public string BatchNo { get; }
    public string ExpiryDate { get; }

    /// <summary>The refusal as the receiving screen shows it.</summary>
    public string ArabicMessage =>
        string.Format(CultureInfo.InvariantCulture,
            "الصنف نفسه مكرَّر في سطرين بالتشغيلة «{0}» والانتهاء {1}. اجمع السطرين في سطر واحد.",
            BatchNo, ExpiryDate);
}
