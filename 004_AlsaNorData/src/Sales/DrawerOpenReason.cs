namespace AlsaNor.Data.Sales;

/// <summary>Why the cash drawer was opened outside a sale.</summary>
public enum DrawerOpenReason
{
    NoSale,
    CashRefund,
}
