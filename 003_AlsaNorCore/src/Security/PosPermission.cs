/*
 * Names forty-three point-of-sale actions that a role may or may not perform. Each action is
 * pinned to an explicit integer from 0 to 42, so its number does not depend on where it sits in
 * the list.
 */
namespace AlsaNor.Core.Security;

/// <summary>The actions at the point of sale that a role may or may not perform.</summary>
public enum PosPermission
{
    /// <summary>
    /// Every member carries its own value, so moving a line or inserting one elsewhere in the list
    /// leaves the numbers of the others unchanged.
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
    WritePrescription = 21,
    UserManage = 22,
    PerformProtectedSale = 23,
    ManageInventory = 24,
    ManageSections = 25,
    MoneyCorrectionApproval = 26,
    ManageInsurance = 27,
    ExportTables = 28,
    EditSuppliers = 29,
    EditEmployeeRecord = 30,
    EditCustomerAllergies = 31,
    ChangeCustomerPricing = 32,
    CatalogueEdit = 33,
    SupplierSettlementOwnerApprove = 34,
    SellAndChargeCustomers = 35,
    ReturnReceiptless = 36,
    ManageTaxSettings = 37,
    ManageItems = 38,
    ManageCatalogue = 39,
    ItemEdit = 40,
    CreateItems = 41,
    /// <summary>
    /// The values run from 0 with no gaps, so the next unused number is 43.
    /// </summary>
    CorrectPriceOrStock = 42,
}
