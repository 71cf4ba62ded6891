namespace AlsaNor.Core.Security;

/// <summary>The actions at the point of sale that a role may or may not perform.</summary>
public enum PosPermission
{
    /// <summary>
    /// The explicit numbers are the integer values; keep them fixed and add new permissions only at
    /// the end.
    /// </summary>
    ApplyLineDiscount = 0,
    ApplyInvoiceDiscount = 1,
    OpenDrawerWithoutSale = 2,
    SaleReturn = 3,
    OverrideFefoBatch = 4,
    CloseAnotherUsersShift = 5,
    RecountDrawer = 6,
    ResetLockout = 7,
    ChangePrices = 8,
    ReceiveGoods = 9,
    PostSupplierReturn = 10,
    CorrectStockOnHand = 11,
    PostStockCount = 12,
    WriteOffCustomerDebt = 13,
    ReverseCustomerPayment = 14,
    WriteOffSupplierDebt = 15,
    ViewBusinessReports = 16,
    RecordCashExpense = 17,
    WriteOffStock = 18,
    ChangeSettings = 19,
    ManageStaff = 20,
}
