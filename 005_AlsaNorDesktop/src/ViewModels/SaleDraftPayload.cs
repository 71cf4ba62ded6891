using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One complete sale draft held here until you choose a payment. <c>sale_drafts</c> is a text
/// envelope, so the payload is serialised whole with the JSON encoding this class fixes.
/// Drafts without an invoice-level discount deserialise to zero.
/// </summary>
/// <param name="Lines">
/// Every line carries its own scan: one line is one scan of one item, and one sale can take
/// several lines of the same item. Lines are never merged, because a line carries its own
/// scanned lot.
/// </param>
/// <param name="InvoiceDiscountMinor">
/// The pharmacist's invoice-level discount, in integer minor units. Its approval rides on
/// <see cref="InvoiceDiscountApprovedByUserId"/>.
/// </param>
public sealed record SaleDraftPayload(
    IReadOnlyList<SaleDraftPayloadLine> Lines,
    long InvoiceDiscountMinor,
    Guid? CustomerId,
    Guid? InvoiceDiscountApprovedByUserId = null)
{
    /// <summary>
    /// Never keeps null members such as CustomerId in the text, so a saved draft always lists every
    /// field. Compact output keeps the stored envelope short.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false,
    };

    /// <summary>
    /// Serialises the whole record, lines included, with the fixed options; FromJson reads it back
    /// with the same options so the two stay symmetric.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// A payload of the literal null yields null from the serializer, and a draft with no sale
    /// behind it is refused here rather than passed on.
    /// </summary>
    public static SaleDraftPayload FromJson(string json)
        => JsonSerializer.Deserialize<SaleDraftPayload>(json, Options)
           ?? throw new InvalidOperationException("sale_drafts.payload_json deserialised to null.");
}

/// <summary>
/// One scanned line of a draft. The id columns are the same UUIDs <see
/// cref="Services.SaleCompletionService"/> expects, and <see cref="ScannedLot"/> is the lot
/// that was scanned at the till.
/// </summary>
public sealed record SaleDraftPayloadLine(
    Guid ItemId,
    long QtyBase,
    long LineDiscountMinor,
    Guid? ForcedBatchId,
    string ScannedLot);
