namespace AlsaNor.Data.Prescriptions;

/// <summary>One written line of a prescription, with the item it was matched to and its check-off.</summary>
/// <param name="Id">The line's id.</param>
/// <param name="LineNo">Its place on the prescription, from 1.</param>
/// <param name="WrittenText">What was written, kept verbatim.</param>
/// <param name="ItemId">The matched item; null while unmatched.</param>
/// <param name="ItemNameAr">The matched item's Arabic name; empty while unmatched.</param>
/// <param name="QtyBase">The quantity in base units.</param>
/// <param name="UnitPriceMilli">The price fixed at review, in thousandths; zero before.</param>
/// <param name="LineTotalMilli">Quantity times unit price, fixed at review.</param>
/// <param name="IsChecked">Whether the picker has ticked the line off.</param>
public sealed record PrescriptionLine(
    Guid Id,
    int LineNo,
    string WrittenText,
    Guid? ItemId,
    string ItemNameAr,
    long QtyBase,
    long UnitPriceMilli,
    long LineTotalMilli,
    bool IsChecked);
