using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using AlsaNor.Core;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// Drives the customer-facing second monitor: a read-only mirror of the basket with a fixed Arabic
/// greeting when idle (<c>docs/product-ux.md</c> §9). It is a projection of the cashier POS shell —
/// sharing its <see cref="PosSaleViewModel"/> — so what the customer sees is exactly what was rung up,
/// and the cashier keeps a single place to add scanned items.
/// </summary>
public sealed partial class CustomerDisplayViewModel : ObservableObject, IDisposable
{
    /// <summary>The fixed Arabic greeting shown when no sale is in progress (implementation-plan §6 C2).</summary>
    public const string ThanksTextAr = "شكراً";

    /// <summary>
    /// Shared with the cashier shell and never owned here; Dispose only detaches handlers and never
    /// disposes it.
    /// </summary>
    private readonly PosSaleViewModel _pos;
    private readonly ICustomerDisplayBranding _branding;
    private readonly List<PosBasketLine> _subscribed = [];
    /// <summary>
    /// Seeded from the current LastSaleId so a sale finished before this window opened does not
    /// trigger the Payment stage.
    /// </summary>
    private Guid? _lastSeenSaleId;
    private bool _disposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsSelling), nameof(IsPaying))]
    private CustomerDisplayStage _stage;

    [ObservableProperty]
    private string _pharmacyNameAr = "صيدلية";

    public CustomerDisplayViewModel(PosSaleViewModel pos, ICustomerDisplayBranding branding)
    {
        ArgumentNullException.ThrowIfNull(pos);
        ArgumentNullException.ThrowIfNull(branding);
        _branding = branding;
        _pos = pos;
        // Must be read before subscribing and refreshing, otherwise the first Refresh would see a
        // changed id and show Payment.
        _lastSeenSaleId = pos.LastSaleId;

        _pos.PropertyChanged += OnPosPropertyChanged;
        _pos.Lines.CollectionChanged += OnPosLinesChanged;
        // Line-level edits such as quantity changes raise no collection event, so each existing
        // line is hooked individually.
        Resubscribe();
        Refresh();
    }

    /// <summary>
    /// Reads the effective pharmacy Arabic name from <c>branding.pharmacy_name_ar</c> (Settings →
    /// Customer display, H8b) into <see cref="PharmacyNameAr"/>. A missing DB, an absent key, or a read
    /// error leaves the constructor default; safe to fire+forget at window open.
    /// </summary>
    public async Task LoadBrandingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var name = await _branding.ReadPharmacyNameArAsync(cancellationToken).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(name))
                PharmacyNameAr = name;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keep the constructor default; the customer-facing screen still shows the greeting.
        }
    }

    public bool IsIdle => Stage == CustomerDisplayStage.Idle;

    public bool IsSelling => Stage == CustomerDisplayStage.Sale;

    public bool IsPaying => Stage == CustomerDisplayStage.Payment;

    [ObservableProperty]
    private string _totalText = "—";

    public ObservableCollection<CustomerDisplayLine> Lines { get; } = [];

    private void OnPosPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means "everything changed", so it also forces a refresh.
        if (e.PropertyName is nameof(PosSaleViewModel.TotalText) or nameof(PosSaleViewModel.TotalMinor)
            or nameof(PosSaleViewModel.LastSaleId) or null)
        {
            Refresh();
        }
    }

    private void OnPosLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Resubscribe();
        Refresh();
    }

    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    /// <summary>
    /// Detaches every previously hooked line before hooking the current set, so removed lines stop
    /// firing and no line is hooked twice.
    /// </summary>
    private void Resubscribe()
    {
        foreach (var line in _subscribed) line.PropertyChanged -= OnLinePropertyChanged;
        _subscribed.Clear();
        foreach (var line in _pos.Lines)
        {
            line.PropertyChanged += OnLinePropertyChanged;
            _subscribed.Add(line);
        }
    }

    /// <summary>
    /// Rebuilds the whole mirror on every change; the new-sale check must run first or the emptied
    /// basket would show Idle instead of the paid stage.
    /// </summary>
    private void Refresh()
    {
        // A newly completed sale takes priority over the transient empty basket — so the customer
        // sees the paid total rather than immediately flipping back to the "shukran" screen.
        if (_pos.LastSaleId != _lastSeenSaleId)
        {
            _lastSeenSaleId = _pos.LastSaleId;
            // Payment shows no lines and a dash total; it stays until the basket gets a line
            // again, since an empty basket never replaces Payment.
            Lines.Clear();
            TotalText = "—";
            Stage = CustomerDisplayStage.Payment;
            return;
        }
        Lines.Clear();
        foreach (var line in _pos.Lines)
            Lines.Add(new CustomerDisplayLine(
                line.NameAr,
                line.QtyBase.ToString(CultureInfo.InvariantCulture),
                Printing.Receipts.MoneyText.FormatWholeDinars(Money.FromMilli(line.PreviewGrossMilli))));
        // Empty basket while already in Payment keeps Payment, so the paid screen survives the
        // basket being cleared after the sale.
        if (Lines.Count == 0)
        {
            // Don't override Payment stage with Idle — the new-sale detection above sets it.
            if (Stage != CustomerDisplayStage.Payment)
                Stage = CustomerDisplayStage.Idle;
            TotalText = "—";
            return;
        }
        // The total comes from the shell's own text so the customer sees the same string as the
        // cashier.
        TotalText = _pos.TotalText;
        Stage = CustomerDisplayStage.Sale;
    }

    public void Dispose()
    {
        // Second and later calls return at once, so handlers are never detached twice.
        if (_disposed) return;
        _disposed = true;
        _pos.PropertyChanged -= OnPosPropertyChanged;
        _pos.Lines.CollectionChanged -= OnPosLinesChanged;
        // Uses the tracked list rather than the shell's current lines, which may already differ
        // from what was hooked.
        foreach (var line in _subscribed) line.PropertyChanged -= OnLinePropertyChanged;
        _subscribed.Clear();
    }
}
