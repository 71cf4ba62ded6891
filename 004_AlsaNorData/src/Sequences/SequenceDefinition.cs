using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AlsaNor.Data.Sequences;

/// <summary>
/// The shape of one number sequence.
/// </summary>
public sealed record SequenceDefinition(
    string SequenceName,
    string PrefixTemplate,
    int PadWidth,
    string FormatTemplate)
{
    /// <summary>
    /// The device-code token a <see cref="PrefixTemplate"/> may carry, and the
    /// only part of the prefix that varies from device to device.
    /// </summary>
    public const string DeviceToken = "{device}";

    /// <summary>
    /// <see langword="true"/> when the prefix carries the device's own code, so
    /// the sequence is only ever allocated with one supplied.
    /// </summary>
    public bool IsDeviceScoped => PrefixTemplate.Contains(DeviceToken, StringComparison.Ordinal);

    /// <summary>
    /// The prefix with its device token replaced by the supplied
    /// <paramref name="deviceCode"/>.
    /// </summary>
    /// <remarks>
    /// Two tills sharing one device code would share one number space, and so
    /// could issue the same invoice number. A device-scoped prefix MUST be
    /// rendered with the code it was allocated with.
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// The prefix is device-scoped but no device code was supplied.
    /// </exception>
    public string PrefixFor(string deviceCode)
    {
        ArgumentNullException.ThrowIfNull(deviceCode);
        // A prefix without the device token is returned as is, and any supplied device code, even
        // a blank one, is ignored.
        if (!IsDeviceScoped)
        {
            return PrefixTemplate;
        }
        // Only an empty string is rejected; whitespace passes and becomes part of the prefix.
        if (deviceCode.Length == 0)
        {
            throw new InvalidOperationException(string.Format(
                CultureInfo.InvariantCulture,
                "Sequence '{0}' is device-scoped but was allocated with a blank device code. " +
                "Two tills would then share a number space.",
                SequenceName));
        }
        // Every occurrence of the token is replaced. With "{device}-RT-" and device "BA01" this
        // gives "BA01-RT-".
        return PrefixTemplate.Replace(DeviceToken, deviceCode, StringComparison.Ordinal);
    }
}

/// <summary>
/// The forms this product numbers documents and codes by.
/// </summary>
public static class NumberSequences
{
    /// <summary>
    /// These two constants are private and the definitions below repeat their text literally, so
    /// changing them here changes no sequence.
    /// </summary>
    private const string Periodic = "{prefix}{period}-{number}";
    private const string Perpetual = "{prefix}{number}";

    /// <summary>
    /// <c>BA01-</c>, then the period, then a six-digit counter.
    /// <c>BA01-2605-000007</c>.
    /// </summary>
    /// <remarks>
    /// The device's own code is spliced in at allocation time via
    /// <see cref="SequenceDefinition.DeviceToken"/>. <c>{period}</c> is filled
    /// from the period key at allocation.
    /// </remarks>
    public static readonly SequenceDefinition SaleInvoice = new(
        SequenceName: "sale_invoice",
        PrefixTemplate: "{device}-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{period}-{number}");

    /// <summary>
    /// <c>BA01-RT-2605-000003</c>. The same format as a sale invoice, on its
    /// own counter.
    /// </summary>
    public static readonly SequenceDefinition SaleReturn = new(
        SequenceName: "sale_return",
        PrefixTemplate: "{device}-RT-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{period}-{number}");

    /// <summary>
    /// <c>BA01-PI-2605-000007</c>.
    /// </summary>
    public static readonly SequenceDefinition PurchaseInvoice = new(
        SequenceName: "purchase_invoice",
        PrefixTemplate: "{device}-PI-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{period}-{number}");

    /// <summary>
    /// <c>BA01-SR-2605-000003</c>.
    /// </summary>
    public static readonly SequenceDefinition SupplierReturn = new(
        SequenceName: "supplier_return",
        PrefixTemplate: "{device}-SR-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{period}-{number}");

    /// <summary>
    /// <c>BA01-SP-2605-000007</c>.
    /// </summary>
    public static readonly SequenceDefinition SupplierSettlement = new(
        SequenceName: "supplier_settlement",
        PrefixTemplate: "{device}-SP-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{period}-{number}");

    /// <summary>
    /// <c>BA01-SC-00007</c>.
    /// </summary>
    public static readonly SequenceDefinition StockCount = new(
        SequenceName: "stock_count",
        PrefixTemplate: "{device}-SC-",
        PadWidth: 5,
        FormatTemplate: "{prefix}{number}");

    /// <summary>
    /// <c>BA01-BT-00031</c>. Device-scoped like every document number.
    /// </summary>
    public static readonly SequenceDefinition BranchTransfer = new(
        SequenceName: "branch_transfer",
        PrefixTemplate: "{device}-BT-",
        PadWidth: 5,
        FormatTemplate: "{prefix}{number}");

    /// <summary>
    /// <c>BA01-CS-00007</c>. Device-scoped.
    /// </summary>
    public static readonly SequenceDefinition CashSession = new(
        SequenceName: "cash_session",
        PrefixTemplate: "{device}-CS-",
        PadWidth: 5,
        FormatTemplate: "{prefix}{number}");

    /// <summary>
    /// <c>BA01-CP-000001</c>. Perpetual numbering.
    /// </summary>
    public static readonly SequenceDefinition CustomerPayment = new(
        SequenceName: "customer_payment",
        PrefixTemplate: "{device}-CP-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{number}");

    /// <summary>
    /// <c>C-000041</c>.
    /// </summary>
    public static readonly SequenceDefinition CustomerCode = new(
        SequenceName: "customer_code",
        PrefixTemplate: "C-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{number}");

    /// <summary>
    /// <c>IT-000041</c>.
    /// </summary>
    public static readonly SequenceDefinition ItemSku = new(
        SequenceName: "item_sku",
        PrefixTemplate: "IT-",
        PadWidth: 6,
        FormatTemplate: "{prefix}{number}");

    /// <summary>
    /// <c>SUP-0041</c>.
    /// </summary>
    public static readonly SequenceDefinition SupplierCode = new(
        SequenceName: "supplier_code",
        PrefixTemplate: "SUP-",
        PadWidth: 4,
        FormatTemplate: "{prefix}{number}");

    /// <summary>
    /// <c>EMP-0001</c>. A perpetual counter.
    /// </summary>
    public static readonly SequenceDefinition EmployeeCode = new(
        SequenceName: "employee_code",
        PrefixTemplate: "EMP-",
        PadWidth: 4,
        FormatTemplate: "{prefix}{number}");

    // DEVICE-SERIALS
    // -------------
    // Per-device serials: perpetual, with a blank prefix and no padding.

    /// <summary>Per-device sale serial. Perpetual; blank prefix.</summary>
    public static readonly SequenceDefinition DeviceSeqSales = new(
        SequenceName: "device_seq.sales",
        PrefixTemplate: "",
        PadWidth: 1,
        FormatTemplate: "{number}");

    /// <summary>
    /// Per-device stock-movement serial. Perpetual; blank prefix.
    /// </summary>
    public static readonly SequenceDefinition DeviceSeqStockMovements = new(
        SequenceName: "device_seq.stock_movements",
        PrefixTemplate: "",
        PadWidth: 1,
        FormatTemplate: "{number}");

    /// <summary>
    /// Per-device sale return serial. Perpetual; blank prefix.
    /// </summary>
    public static readonly SequenceDefinition DeviceSeqSaleReturns = new(
        SequenceName: "device_seq.sale_returns",
        PrefixTemplate: "",
        PadWidth: 1,
        FormatTemplate: "{number}");

    /// <summary>
    /// Per-device customer payment serial. Perpetual; blank prefix.
    /// </summary>
    public static readonly SequenceDefinition DeviceSeqCustomerPayments = new(
        SequenceName: "device_seq.customer_payments",
        PrefixTemplate: "",
        PadWidth: 1,
        FormatTemplate: "{number}");
}
