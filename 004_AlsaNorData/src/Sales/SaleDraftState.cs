namespace AlsaNor.Data.Sales;

/// <summary>
/// The state of a <c>sale_drafts</c> row, stored by name: the basket being rung up, or one held
/// (parked) for recall.
/// </summary>
public enum SaleDraftState
{
    Draft,
    Held,
}
