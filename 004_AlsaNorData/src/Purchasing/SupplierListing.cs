namespace AlsaNor.Data.Purchasing;

/// <summary>One supplier as the choosers and the supplier card show it.</summary>
/// <param name="SupplierId">The supplier's id.</param>
/// <param name="SupplierCode">The code it was created under (<c>SUP-0001</c>).</param>
/// <param name="NameAr">Its Arabic name.</param>
public sealed record SupplierListing(Guid SupplierId, string SupplierCode, string NameAr);
