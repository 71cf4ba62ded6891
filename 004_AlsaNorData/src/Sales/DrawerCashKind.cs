namespace AlsaNor.Data.Sales;

/// <summary>A drawer cash movement outside a sale, stored as its <c>cash_movements.movement_type</c>.</summary>
public enum DrawerCashKind
{
    /// <summary>Cash put into the drawer.</summary>
    PayIn,

    /// <summary>Cash handed to or received from a person.</summary>
    Handover,

    /// <summary>Cash taken out to the bank.</summary>
    BankDrop,
}
