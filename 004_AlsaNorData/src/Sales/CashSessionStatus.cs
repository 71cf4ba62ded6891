namespace AlsaNor.Data.Sales;

/// <summary>The states of a <c>cash_sessions</c> row, stored by name; a closed session never reopens.</summary>
public enum CashSessionStatus
{
    Open,
    Closed,
    ForceClosed,
}
