using System;
using System.Threading;
using System.Threading.Tasks;
using AlsaNor.Printing.Receipts;

namespace AlsaNor.Desktop.Services;

/// <summary>
/// Composes the receipt document for a POS sale.
/// </summary>
public interface IPosReceiptSource
{
    /// <summary>
    /// Composes the receipt for an original print.
    /// </summary>
    Task<ReceiptDocument> ComposeAsync(Guid saleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The flag marks the document as a reprint.
    /// </summary>
    Task<ReceiptDocument> ComposeAsync(Guid saleId, bool isReprint, CancellationToken cancellationToken = default);
}

/// <summary>
/// Records that a sale's receipt was sent to the printer.
/// </summary>
public interface IReceiptPrintRecorder
{
    /// <summary>
    /// Records a print only; the receipt itself is composed through IPosReceiptSource.
    /// </summary>
    Task RecordPrintedAsync(Guid saleId, CancellationToken cancellationToken = default);
}
