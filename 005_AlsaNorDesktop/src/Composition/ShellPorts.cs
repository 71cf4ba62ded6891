/*
 * Provides two thin adapters that let the shell read open-shift facts and pharmacy branding
 * through its own interfaces. Each adapter forwards a single call unchanged to a data-layer reader
 * or the sale receipt composer.
 */
using AlsaNor.Data.Sales;
using AlsaNor.Desktop.ViewModels;

namespace AlsaNor.Desktop.Composition;

/// <summary>
/// المصدر الحقيقي للوردية المفتوحة لبادئة الغلاف (حالة الوردية الظاهرة).
/// </summary>
public sealed class ShellShiftFacts : IShellShiftFacts
{
    private readonly OpenShiftFactsReader _reader;

    public ShellShiftFacts(OpenShiftFactsReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    /// <summary>
    /// The lookup is keyed by app user id, and the reader's result, including the case with no open
    /// shift, passes through as is.
    /// </summary>
    public Task<OpenShiftFacts> FindOpenAsync(
        Guid appUserId, CancellationToken cancellationToken = default)
        => _reader.FindOpenAsync(appUserId, cancellationToken);
}

/// <summary>هوية الصيدلية لبادئة الغلاف.</summary>
public sealed class ShellBranding : IShellBranding
{
    private readonly SaleReceiptComposer _composer;

    public ShellBranding(SaleReceiptComposer composer)
    {
        ArgumentNullException.ThrowIfNull(composer);
        _composer = composer;
    }

    /// <summary>
    /// This is the same composer call that TestPrintAsync uses, so the shell and the test print
    /// read branding from one source.
    /// </summary>
    public Task<ReceiptBranding> ReadBrandingAsync(
        CancellationToken cancellationToken = default)
        => _composer.ReadBrandingAsync(cancellationToken);
}
