using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Core.Security;
using AlsaNor.Data.Identity;
using AlsaNor.Data.Purchasing;
using AlsaNor.Desktop.Security;
using AlsaNor.Desktop.Session;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>One on-hand lot the reading returns, before the quantity is keyed.</summary>
public sealed record SupplierReturnSeed(
    Guid ItemBatchId,
    string ItemNameAr,
    string BatchNo,
    string ExpiryDate,
    string Status,
    long QtyOnHandBase,
    long UnitCostMilli);

/// <summary>What the return card owes its callers.</summary>
public interface ISupplierReturnGateway
{
    /// <summary>Posts the supplier return.</summary>
    Task<SupplierReturnResult> PostAsync(SupplierReturnRequest request, CancellationToken cancellationToken = default);

    /// <summary>The suppliers, as the list chooser shows them.</summary>
    Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default);

    /// <summary>The coded, Arabic receipt of a posted return — the exact bytes the printer receives.</summary>
    Task<PrintedDocument> ComposeAsync(Guid supplierReturnId, CancellationToken cancellationToken = default);
}

/// <inheritdoc cref="ISupplierReturnGateway" />
public sealed class SupplierReturnGateway : ISupplierReturnGateway
{
    private readonly SupplierReturnService _returns;
    private readonly SupplierReader _suppliers;
    private readonly SupplierReturnDocumentComposer _documents;

    /// <summary>Binds every operation to the connections it reads over.</summary>
    public SupplierReturnGateway(
        SupplierReturnService returns,
        SupplierReader suppliers,
        SupplierReturnDocumentComposer documents)
    {
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(documents);
        _returns = returns;
        _suppliers = suppliers;
        _documents = documents;
    }

    /// <inheritdoc />
    public Task<SupplierReturnResult> PostAsync(SupplierReturnRequest request, CancellationToken cancellationToken = default)
        => _returns.ReturnAsync(request, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<SupplierChoice>> ReadSuppliersAsync(CancellationToken cancellationToken = default)
        => SupplierChoice.ReadActiveAsync(_suppliers, cancellationToken);

    /// <inheritdoc />
    public Task<PrintedDocument> ComposeAsync(Guid supplierReturnId, CancellationToken cancellationToken = default)
        => _documents.ComposeAsync(supplierReturnId, cancellationToken);
}

/// <summary>One on-hand lot and the quantity, if any, to send back to its supplier.</summary>
public sealed partial class SupplierReturnLine : ObservableObject
{
    /// <inheritdoc cref="SupplierReturnLine" />
    public SupplierReturnLine(SupplierReturnSeed seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        Seed = seed;

        // Everything that is there goes back by default; the pharmacist keys down
        // the lots being refused.
        QtyText = seed.QtyOnHandBase.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The structural lot identity and shown facts; server stock re-derived at post.</summary>
    public SupplierReturnSeed Seed { get; }

    /// <summary>The structural lot identity — copied only from what was read.</summary>
    public Guid ItemBatchId => Seed.ItemBatchId;

    /// <summary>The lot's identity as the list shows it.</summary>
    public string ItemNameAr => Seed.ItemNameAr;

    /// <summary>The lot's batch label.</summary>
    public string BatchNo => Seed.BatchNo;

    /// <summary>The lot's expiry.</summary>
    public string ExpiryDate => Seed.ExpiryDate;

    /// <summary>Received or picked, in Arabic.</summary>
    public string StatusText => BatchStatusText.For(Seed.Status);

    /// <summary>What is in the lot, as the list shows it.</summary>
    public string OnHandText => Seed.QtyOnHandBase.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>What the lot cost, formatted for a column.</summary>
    public string UnitCostText => Seed.UnitCostMilli.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The quantity to return — kept as entered so a half-typed number of pills stays visible for correcting.</summary>
    [ObservableProperty]
    public partial string QtyText { get; set; }
}

/// <summary>One reason code offered in the return line's reason column.</summary>
public sealed record ReturnReasonChoice(string Code)
{
    /// <summary>The reason, in Arabic.</summary>
    public string LabelAr => ArabicReturnReasons.For(Code);
}
