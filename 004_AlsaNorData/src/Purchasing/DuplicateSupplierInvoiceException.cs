using System.Globalization;

namespace AlsaNor.Data.Purchasing;

/// <summary>
/// The supplier's invoice reference is already on a purchase invoice of the same supplier; the
/// unique index refused the second one and nothing of it was written.
/// </summary>
public sealed class DuplicateSupplierInvoiceException : Exception
{
    public DuplicateSupplierInvoiceException(Guid supplierId, string supplierInvoiceNo, Exception innerException)
        : base(string.Format(CultureInfo.InvariantCulture,
            "Supplier {0} already has an invoice with reference '{1}' on the books; nothing was received.",
            supplierId, supplierInvoiceNo), innerException)
    {
        SupplierId = supplierId;
        SupplierInvoiceNo = supplierInvoiceNo;
    }

    public Guid SupplierId { get; }
    public string SupplierInvoiceNo { get; }

    /// <summary>The refusal as the receiving screen shows it.</summary>
    public string ArabicMessage =>
        string.Format(CultureInfo.InvariantCulture,
            "فاتورة المورّد رقم «{0}» مرحَّلة من قبل. لم يُحفَظ شيء؛ صحّح الرقم.",
            SupplierInvoiceNo);
}
