using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Reports;
using AlsaNor.Core.Inventory;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>What the ledger needs to know about the item it is asked about.</summary>
/// <param name="ItemId">The item's Id.</param>
/// <param name="NameAr">The item's Arabic name, shown for reassurance while it loads.</param>
public sealed record ItemLedgerRequest(Guid ItemId, string NameAr);

/// <summary>Supplies an item's ledger card. A seam, so the screen is testable.</summary>
public interface IItemLedgerGateway
{
    /// <summary>Reads the card for one item, at the calling station's branch.</summary>
    Task<ItemLedgerCard> ReadAsync(Guid itemId, CancellationToken cancellationToken = default);
}

/// <summary>Real <see cref="IItemLedgerGateway"/> — the Data reader, passing nothing. The
/// screen never names a branch: the reader uses the calling station's own branch.</summary>
public sealed class ItemLedgerGateway : IItemLedgerGateway
{
    private readonly ItemLedgerReader _reader;

    /// <summary>Creates a gateway over the Data-owned ledger reader.</summary>
    public ItemLedgerGateway(ItemLedgerReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
    }

    /// <inheritdoc />
    public Task<ItemLedgerCard> ReadAsync(Guid itemId, CancellationToken cancellationToken = default)
        => _reader.ReadThisBranchAsync(itemId, cancellationToken);
}

/// <summary>One ledger line ready for the grid — formatted once here, so the View binds and
/// does no culture arithmetic.</summary>
public sealed class ItemLedgerLine
{
    /// <summary>Creates a line.</summary>
    public ItemLedgerLine(ItemLedgerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Row = row;
    }

    /// <summary>The raw row, for anything the formatted text elides.</summary>
    public ItemLedgerRow Row { get; }

    /// <summary>The business date, with the time beside it when there is one, as Arabic/Latin text.</summary>
    public string WhenAr
    {
        get
        {
            // The timestamp is Unix milliseconds in UTC, turned to the machine's local zone, so
            // the HH:mm shown follows this station's clock while BusinessDate is printed exactly
            // as stored.
            var local = System.DateTimeOffset.FromUnixTimeMilliseconds(Row.OccurredAtUtcMs).ToLocalTime();
            // Invariant culture keeps the digits Latin and the colon fixed whatever the UI culture
            // is, so the grid reads the same on every station.
            return string.Create(CultureInfo.InvariantCulture, $"{Row.BusinessDate} {local:HH:mm}");
        }
    }

    /// <summary>The movement, in Arabic — the word the accountant uses.</summary>
    public string MovementAr =>
        Row.MovementType switch
        {
            "OpeningBalance" => "رصيد افتتاحي",
            "PurchaseIn" => "استلام",
            "PurchaseBonusIn" => "بونص من المورّد",
            "SaleOut" => "بيع",
            "SaleReturnIn" => "إرجاع من زبون",
            "ReturnToSupplier" => "إرجاع للمورّد",
            "DamageOut" => "إتلاف (تلف)",
            "ExpiryOut" => "إتلاف (منتهية)",
            "AdjustmentIn" => "تصحيح بالزيادة",
            "AdjustmentOut" => "تصحيح بالنقص",
            "StockCountAdjust" => "تسوية جرد",
            "Reversal" => "عكس حركة",
            "TransferOut" => "تحويل صادر",
            "TransferIn" => "تحويل وارد",
            "TransferShortage" => "نقص في التحويل",
            _ => Row.MovementType,
        };

    /// <summary>The signed change in BASE units — negative for every exit.</summary>
    public string DeltaText => Row.QtyDelta > 0
        ? "+" + Row.QtyDelta.ToString(CultureInfo.InvariantCulture)
        : Row.QtyDelta.ToString(CultureInfo.InvariantCulture);

    /// <summary>The running balance after this movement, in base units — the column the card exists for.</summary>
    public string BalanceText => Row.BalanceAfterBase.ToString(CultureInfo.InvariantCulture);

    /// <summary>True when the running balance went below zero at this line — shown plainly, never hidden.</summary>
    public bool BalanceIsNegative => Row.BalanceAfterBase < 0;

    /// <summary>The batch and its expiry, when the movement was against one.</summary>
    public string BatchAr => string.IsNullOrEmpty(Row.ExpiryDate)
        ? Row.BatchNo
        : Row.BatchNo + " · " + Row.ExpiryDate;

    /// <summary>The cost in fils, formatted whole.</summary>
    public string UnitCostText => Row.UnitCostMilli.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>Who made the movement, and who approved it — the trail a damage entry carries.</summary>
    public string WhoAr
    {
        get
        {
            // A movement with no recorded user still shows a dash, so the column never looks blank
            // or misaligned.
            var made = Row.Username ?? "—";
            // When an approver is present it is always shown, and the unapproved-adjustment marker
            // below is never reached.
            if (Row.ApprovedByUsername is { } approver) return made + " · وافق: " + approver;

            // A count adjustment WITHOUT an approver is the self-approved case the screen
            // flags in red — say so here too, plainly, rather than leave it to the colour.
            return Row.MovementType is "AdjustmentIn" or "AdjustmentOut" or "StockCountAdjust"
                ? made + " · بلا موافقة"
                : made;
        }
    }

    /// <summary>The note, or — for a damage or expiry entry — the reviewed reason.</summary>
    public string? NoteAr
    {
        get
        {
            // A damage / expiry / adjustment / count entry carries a reason CODE — show its
            // Arabic words first, then any free note the storeman wrote beside it.
            if (!string.IsNullOrEmpty(Row.ReasonCode))
            {
                // Only a non-empty reason code is looked up; a row with no code falls through to
                // its free note, which may be null.
                var reason = ShortageReasonCodes.ArabicFor(Row.ReasonCode);
                // An empty note adds no trailing dash, so the cell holds just the reason words.
                return string.IsNullOrEmpty(Row.Notes) ? reason : reason + " — " + Row.Notes;
            }
            return Row.Notes;
        }
    }
}

/// <summary>The item card's screen. A read, at the active branch, for one item.</summary>
public sealed partial class ItemLedgerViewModel : ObservableObject
{
    /// <summary>The headline before any item is chosen.</summary>
    public const string NoItemAr = "اختر صنفًا من «بطاقة الصنف» ثم اضغط «كارت الصنف»، أو من «تنبؤ الطلب».";

    /// <summary>The headline for an item that has moved nothing at this branch.</summary>
    public const string NothingToShowAr = "لا حركة على هذا الصنف في هذا الفرع.";

    /// <summary>A plain line of what this card is — so the accountant never mistakes it for
    /// an action screen, or asks where NEW buttons live.</summary>
    public const string ScopeAr = "كل الحركات على هذا الصنف في الفرع النشط، بالترتيب، والرصيد بعد كل حركة. قراءة فقط.";

    private readonly IItemLedgerGateway _gateway;
    private readonly ILogger<ItemLedgerViewModel> _logger;
    /// <summary>
    /// Null until ShowAsync runs; RefreshAsync and HasItem both key off this, so an early refresh
    /// only resets the headline.
    /// </summary>
    private Guid? _itemId;

    /// <summary>The lines, oldest first.</summary>
    public ObservableCollection<ItemLedgerLine> Lines { get; } = new();

    /// <summary>True while the card is being read.</summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>The Arabic error line, empty when the last read succeeded.</summary>
    [ObservableProperty]
    private string _errorMessageAr = string.Empty;

    /// <summary>The headline — which item, or what is missing.</summary>
    [ObservableProperty]
    private string _headlineAr = NoItemAr;

    /// <summary>The item's name, for the top of the card.</summary>
    [ObservableProperty]
    private string _itemNameAr = string.Empty;

    /// <summary>Today's balance, in base units — the number the whole card reconciles to.</summary>
    [ObservableProperty]
    private string _balanceAr = string.Empty;

    /// <summary>Plain words, never hidden, when the stored balance does not tie to the ledger.</summary>
    [ObservableProperty]
    private string _driftWarningAr = string.Empty;

    /// <summary>Creates the screen.</summary>
    public ItemLedgerViewModel(IItemLedgerGateway gateway, ILogger<ItemLedgerViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(logger);
        _gateway = gateway;
        _logger = logger;
    }

    /// <summary>Opens the screen on an item and reads its card (at the active branch).</summary>
    public Task ShowAsync(ItemLedgerRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The id is set before the refresh so that the read below targets the new item, not the
        // one shown before.
        _itemId = request.ItemId;
        // The name from the request shows while the read runs and is replaced by the card's own
        // name once it returns.
        ItemNameAr = request.NameAr;
        // HasItem is computed from _itemId, not an observable field, so the binding has to be told
        // by hand that it changed.
        OnPropertyChanged(nameof(HasItem));
        return RefreshAsync(cancellationToken);
    }

    /// <summary>Whether the screen has an item to show.</summary>
    public bool HasItem => _itemId is not null;

    /// <summary>Re-reads the card — after Reload Sales, or when reopened.</summary>
    [RelayCommand]
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // With no item chosen there is nothing to read, so busy and error stay as they are and
        // only the prompt headline shows.
        if (_itemId is not Guid itemId) { HeadlineAr = NoItemAr; return; }

        IsBusy = true;
        // A previous failure's message is cleared up front so that it never sits beside freshly
        // loaded lines.
        ErrorMessageAr = string.Empty;
        try
        {
            // ConfigureAwait(true) brings the rest back on the captured context, so Lines, an
            // ObservableCollection bound to the grid, is changed on the UI thread.
            var card = await _gateway.ReadAsync(itemId, cancellationToken).ConfigureAwait(true);

            // The lines are only cleared after the read succeeds; a failed or cancelled read
            // leaves the previous card on screen.
            Lines.Clear();
            // Rows are added in the order the reader returns them, which is the order the running
            // balance column is read in.
            foreach (var row in card.Rows) Lines.Add(new ItemLedgerLine(row));

            ItemNameAr = card.NameAr;
            BalanceAr = string.Create(CultureInfo.InvariantCulture,
                $"الرصيد الحالي: {card.LedgerBalanceBase} {card.BaseUnitCode}");
            // The warning shows the summed ledger, the stored figure and their difference, so the
            // accountant can see the size of the mismatch without opening another screen.
            DriftWarningAr = card.HasDrift
                ? string.Create(CultureInfo.InvariantCulture,
                    $"تنبيه: مجموع الحركات {card.LedgerBalanceBase} لا يطابق الرصيد المخزّن {card.StoredBalanceBase} — الفرق {card.Drift}. راجع «فحص الرصيد».")
                : string.Empty;
            // The count in the headline is of loaded lines; zero lines means no movement at this
            // branch, not a failed read.
            HeadlineAr = Lines.Count == 0
                ? NothingToShowAr
                : string.Create(CultureInfo.InvariantCulture, $"{card.NameAr} ({card.Sku}) · {Lines.Count} حركة");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Log the exception object, never ex.Message — a message can quote a number/branch.
            _logger.LogError(ex, "item_ledger.read_failed: the item card did not load.");
            // Cancellation is not caught here, so it passes up to the caller with no error line
            // shown; IsBusy is still reset in the finally block.
            ErrorMessageAr = "تعذّر تحميل كارت الصنف. حاول مرة أخرى.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
