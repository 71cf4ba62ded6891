namespace AlsaNor.Core.Security;

/// <summary>
/// Which role each point-of-sale permission needs. Roles rank Cashier &lt; Pharmacist &lt; Owner, and a
/// role holds every permission of the roles below it. A permission above the cashier's is taken on a PIN:
/// the acting user's own, or an approver's who holds the role.
/// </summary>
public static class PosPermissionMatrix
{
    /// <summary>The lowest role that holds <paramref name="permission"/>.</summary>
    public static PosRole MinimumRoleFor(PosPermission permission) => permission switch
    {
        PosPermission.ApplyLineDiscount
            or PosPermission.ApplyInvoiceDiscount
            or PosPermission.OpenDrawerWithoutSale
            or PosPermission.SaleReturn
            or PosPermission.RecordCashExpense
            or PosPermission.SellAndChargeCustomers
            or PosPermission.EditCustomerAllergies => PosRole.Cashier,

        PosPermission.OverrideFefoBatch
            or PosPermission.RecountDrawer
            or PosPermission.ReceiveGoods
            or PosPermission.PostSupplierReturn
            or PosPermission.PostStockCount
            or PosPermission.WritePrescription
            or PosPermission.PerformProtectedSale
            or PosPermission.ManageInventory
            or PosPermission.ManageSections
            or PosPermission.ManageInsurance
            or PosPermission.EditSuppliers
            or PosPermission.CatalogueEdit
            or PosPermission.ReturnReceiptless
            or PosPermission.ManageItems
            or PosPermission.ManageCatalogue
            or PosPermission.ItemEdit
            or PosPermission.CreateItems => PosRole.Pharmacist,

        PosPermission.CloseAnotherUsersShift
            or PosPermission.ResetLockout
            or PosPermission.ChangePrices
            or PosPermission.CorrectStockOnHand
            or PosPermission.WriteOffCustomerDebt
            or PosPermission.ReverseCustomerPayment
            or PosPermission.WriteOffSupplierDebt
            or PosPermission.ViewBusinessReports
            or PosPermission.WriteOffStock
            or PosPermission.ChangeSettings
            or PosPermission.ManageStaff
            or PosPermission.UserManage
            or PosPermission.MoneyCorrectionApproval
            or PosPermission.ExportTables
            or PosPermission.EditEmployeeRecord
            or PosPermission.ChangeCustomerPricing
            or PosPermission.SupplierSettlementOwnerApprove
            or PosPermission.ManageTaxSettings
            or PosPermission.CorrectPriceOrStock => PosRole.Owner,

        _ => throw new ArgumentOutOfRangeException(nameof(permission), permission, "Not a permission of the matrix."),
    };

    /// <summary>Whether <paramref name="role"/> holds <paramref name="permission"/>.</summary>
    public static bool IsGrantedTo(PosRole role, PosPermission permission) =>
        role >= MinimumRoleFor(permission);

    /// <summary>Whether <paramref name="permission"/> is taken on a PIN rather than on the signed-in role.</summary>
    public static bool RequiresApprovalPin(PosPermission permission) =>
        MinimumRoleFor(permission) > PosRole.Cashier;
}
