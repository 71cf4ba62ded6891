namespace AlsaNor.Data.Sales;

/// <summary>
/// The kinds of <c>cash_movements</c> row, stored by name. A PayOut is always negative; a sale's
/// cash, a debt collection and a pay-in are positive; a refund is paid out of the drawer.
/// </summary>
public enum CashMovementType
{
    SaleCash,
    RefundOut,
    CustomerPayment,
    PayIn,
    PayOut,
    DrawerOpenNoSale,
}
